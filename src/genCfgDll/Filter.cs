/*
 * Abstract base for row filters that SourceData runs in turn over its parsed table. A subclass is
 * configured from XML through Init and may take one extra object through SetPropData. In Apply it
 * deletes rows from the given table and returns those it was asked to export.
 */
using System.Data;
using System.Xml;

namespace genCfg
{
    public abstract class Filter
    {
        protected string lastError;
        protected string propDataId;
        /// <summary>
        /// Null unless a subclass needs prop data; TransComparisonOps sets it to TranslationMap.
        /// </summary>
        protected System.Type propDataType;
        protected bool preserveInitialEntry;
        protected bool exportFilteredEntry;

        public Filter()
        {
            lastError = "NO ERROR";
            propDataId = null;
            propDataType = null;
            // exportFilteredEntry is not set here and so starts false, meaning Apply returns an
            // empty table until exporting is enabled.
            preserveInitialEntry = false;
        }

        public string LastError
        {
            get { return lastError; }
        }

        public System.Type PropDataType
        {
            get { return propDataType; }
        }

        public bool PreserveInitialEntry
        {
            set { preserveInitialEntry = value; }
            get { return preserveInitialEntry; }

        }

        public string PropDataId
        {
            get { return propDataId; }
            set { propDataId = value; }
        }

        public bool ExportFilteredEntry
        {
            get { return exportFilteredEntry; }
            set { exportFilteredEntry = value; }
        }

        public abstract bool Init(XmlReader aXmlReader);

        public abstract DataTable Apply(DataTable aSrcDataTable);

        public abstract bool SetPropData(object aObject);
    }
}
