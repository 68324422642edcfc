using System.Collections.Generic;

namespace genCfg
{
    // use a struct to hold the preprocessing compare data
    public struct CompareOperator
    {
        /// <summary>
        /// TransComparisonOps stores entries by this key. A repeated id replaces the earlier entry.
        /// </summary>
        public string id;
        public int columnIdx;
        public bool doTranslate;
        public string binaryOperator;
        public List<string> ignoreList;
    }
}
