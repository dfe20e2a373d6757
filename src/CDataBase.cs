namespace velririo
{
    // ----------------------------------------------------------------
    // 데이터베이스 컨테이너 클래스
    // ----------------------------------------------------------------
    public class CDataBase
    {
        /// <summary>
        /// Maps each row name to its List&lt;object&gt; of values; typeTable holds the Type every
        /// value in that row must have.
        /// </summary>
        System.Collections.Hashtable rowTable;
        System.Collections.Hashtable typeTable;
        /// <summary>
        /// Keeps rows in the order they were added, since Hashtable enumeration order is not
        /// insertion order; WriteData walks this list.
        /// </summary>
        System.Collections.Generic.List<string> rowNameList;

        // ----------------------------------------------------------------
        //  생성자 및 소멸자
        // ----------------------------------------------------------------
        public CDataBase()
        {
            rowTable = new System.Collections.Hashtable();
            typeTable = new System.Collections.Hashtable();
            rowNameList = new System.Collections.Generic.List<string>();
        }

        // ----------------------------------------------------------------
        //  ㅣROW 추가 
        // ----------------------------------------------------------------
        public bool AddRow(string RowName, object SampleData)
        {
            bool ret = false;

            // A duplicate row name returns false and leaves the existing row and its type
            // unchanged.
            if (!rowTable.ContainsKey(RowName))
            {
                System.Collections.Generic.List<object> column = new System.Collections.Generic.List<object>();

                rowTable.Add(RowName, column);
                // Only the runtime type of SampleData is kept, so a null sample throws
                // NullReferenceException after the row has already been added to rowTable.
                typeTable.Add(RowName, SampleData.GetType());
                rowNameList.Add(RowName);
                ret = true;
            }

            return ret;
        }

        // ----------------------------------------------------------------
        //  COLUMN 추가 
        // ----------------------------------------------------------------
        public bool AddColumn(string RowName, int nColumn, object Data)
        {
            bool ret = false;

            if (rowTable.ContainsKey(RowName))
            {
                System.Type Type = (System.Type)typeTable[RowName];
                System.Collections.Generic.List<object> column = (System.Collections.Generic.List<object>)rowTable[RowName];

                // Exact type match only: an int value is refused for a row sampled with a long,
                // and a null Data throws.
                if (Data.GetType() == Type)
                {
                    // Pads with nulls up to index nColumn, so with 2 values and nColumn 5 the data
                    // lands at index 5. If nColumn is below Count the value is appended anyway,
                    // never placed at nColumn.
                    if (column.Count < nColumn)
                    {
                        while (column.Count < nColumn)
                        {
                            column.Add(null);
                        }
                    }

                    column.Add(Data);
                    ret = true;
                }
            }

            return ret;
        }

        // ----------------------------------------------------------------
        //  ㄱ ㅔ이터 파일 출력
        // ----------------------------------------------------------------
        public bool WriteData(string FileName)
        {
            System.IO.FileInfo fInfo =
                new System.IO.FileInfo(FileName);

            // Create the CSV file to which grid data will be exported.
            System.IO.StreamWriter sw = fInfo.CreateText();
            System.Collections.Generic.List<string> strList = new System.Collections.Generic.List<string>();
            // An empty cell for each row written so far, to start a line that earlier rows left out.
            string pad = "";

            // Write each row and then its column to a line in the CSV file.
            foreach (string key in rowNameList)
            {
                // Output is transposed: line 0 holds all row names and line k holds the k-th value
                // of every row, so each stored row becomes one CSV column.
                int cnt = 0;
                if (strList.Count <= cnt) strList.Add("");
                strList[cnt] += key;
                strList[cnt] += ", ";

                System.Collections.Generic.List<object> column = (System.Collections.Generic.List<object>)rowTable[key];

                foreach (object data in column)
                {
                    ++cnt;
                    // Null values become empty strings.
                    if (strList.Count <= cnt) strList.Add(pad);
                    strList[cnt] += System.Convert.ToString(data);
                    strList[cnt] += ", ";
                }

                // A row shorter than the others gets empty cells on the lines past its end.
                while (++cnt < strList.Count) strList[cnt] += ", ";
                pad += ", ";
            }

            foreach (string line in strList)
            {
                sw.WriteLine(line);
            }

            // Close the file.
            sw.Close();

            return true;
        }
    };

}
