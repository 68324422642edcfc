namespace genCfg
{
    // use a struct to hold the configuration config file translation data
    public struct CfgException
    {
        /// <summary>
        /// Plain data holder. In a default-constructed value all fields are null.
        /// </summary>
        public string Id;
        public string OperatorToken;
        public string Value;
        public string Result;
    }
}
