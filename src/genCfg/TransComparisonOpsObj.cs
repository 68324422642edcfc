/*
 * Removes rows that pair with an earlier row on two named comparisons: a lower-cased test-name
 * column and a lower-cased, optionally translated instrument-name column. Init reads one
 * CompareOperator per columnCompare element, keyed by its id, and SetPropData supplies the
 * TranslationMap used for translation. Apply walks live row pairs the same way as BasicDups,
 * deleting each later row for which compareIsSuccessful holds and optionally returning copies of
 * them. Init must run before Apply, and SetPropData too when translation is enabled.
 */
using System.Data;
using System.Xml;
using System.Linq;
using System.Collections.Generic;

namespace genCfg
{
    public class TransComparisonOps : Filter
    {
        //                               <key,   value>
        private Dictionary<string, CompareOperator> compareOperatorData;
        /// <summary>
        /// Set only through SetPropData; compareIsSuccessful calls Translate on it when the
        /// instrNameField entry has doTranslate set.
        /// </summary>
        private TranslationMap translationMap;

        public TransComparisonOps() : base()
        {
            // the base propDataType type will be null.  We want this to be a TranslationMap type
            propDataType = typeof(TranslationMap);
            // Keyed by columnCompare id: a repeated id replaces the earlier entry, while a
            // repeated column index is rejected in Init.
            compareOperatorData = new Dictionary<string, CompareOperator>();
        }

        public override bool Init(XmlReader aXmlReader)
        {
            bool b_result = true;
            try
            {
                HashSet<int> columnIdxSet = new HashSet<int>();
                while (aXmlReader.ReadToFollowing("columnCompare"))
                {
                    int i_index = -1;
                    CompareOperator newCompareData = new CompareOperator();
                    newCompareData.ignoreList = new List<string>();

                    // read the elements of 'columnCompare'
                    newCompareData.id = aXmlReader.GetAttribute("id");
                    if (newCompareData.id == null)
                    {
                        throw new System.ArgumentException("columnCompare element is missing mandatory 'id' attribute");
                    }

                    b_result = int.TryParse(aXmlReader.GetAttribute("index"), out i_index);
                    if (!b_result)
                    {
                        throw new System.ArgumentException("columnCompare element has an invalid 'index' attribute");
                    }
                    // make sure the column index hasn't already been defined
                    if (!columnIdxSet.Add(i_index))
                    {
                        throw new System.ArgumentException("columnCompare element attribute index '" + i_index + "' already defined.");
                    }
                    newCompareData.columnIdx = i_index;

                    // doTranslate is effectively mandatory: when it is missing, ToLower runs on
                    // null and the resulting exception fails Init. Any value other than true, in
                    // any letter case, means no translation.
                    if ("true" == aXmlReader.GetAttribute("doTranslate").ToLower())
                    {
                        newCompareData.doTranslate = true;
                    }
                    else
                    {
                        newCompareData.doTranslate = false;
                    }

                    newCompareData.binaryOperator = aXmlReader.GetAttribute("binaryOperator");
                    // now read the elements that are under 'columnCompare'
                    // only one 'comparand' per columnCompare section
                    if (aXmlReader.ReadToDescendant("ignoreList"))
                    {
                        // Only the first ignoreList inside this columnCompare is read. Its entries
                        // are trimmed but not lower-cased, and they are matched exactly against
                        // the compared values.
                        newCompareData.ignoreList.AddRange(aXmlReader.ReadElementContentAsString().Split(',').Select(p => p.Trim()).ToList());
                    }

                    compareOperatorData[newCompareData.id] = newCompareData;
                }
            }
            catch (System.Exception ex)
            {
                b_result = false;
                lastError = "Filter initialization failed.  " + ex.GetType() + " exception caught in TransComparisonOps.Init().  Msg: '" + ex.Message
                    + "'";
            }

            return b_result;
        }

        public override bool SetPropData(object aObject)
        {
            bool b_result = true;

            // The as cast yields null for any other type, so a wrong object fails here rather than
            // later in Apply.
            translationMap = aObject as TranslationMap;
            if (translationMap == null)
            {
                b_result = false;
                lastError = "Prop data expects to be of type '" + propDataType.ToString() + "'";
            }
            return b_result;
        }

        public override DataTable Apply(DataTable aSrcDataTable)
        {
            DataTable filteredDataTable = aSrcDataTable.Clone();
            bool b_hasCompareOp = false;
            for (int i_outer = 0; i_outer < aSrcDataTable.Rows.Count; i_outer++)
            {
                if (DataRowState.Unchanged == aSrcDataTable.Rows[i_outer].RowState)
                {
                    // compare agaist the remaining entries
                    for (int i_inner = i_outer + 1; i_inner < aSrcDataTable.Rows.Count; i_inner++)
                    {
                        // Example: rows r0 and r1 with equal test names and different instrument
                        // names succeed when testNameField uses _EQUALS_ and instrNameField uses
                        // _NOT_EQUALS_. r1 is then deleted, and r0 follows unless
                        // preserveInitialEntry is set.
                        if ((DataRowState.Unchanged == aSrcDataTable.Rows[i_inner].RowState) && compareIsSuccessful(aSrcDataTable.Rows[i_outer], aSrcDataTable.Rows[i_inner]))
                        {
                            if (exportFilteredEntry)
                            {
                                filteredDataTable.ImportRow(aSrcDataTable.Rows[i_inner]);
                            }
                            // remove compare successful entry in source table, keep status in sync 
                            aSrcDataTable.Rows[i_inner].Delete();
                            b_hasCompareOp = true;
                        }
                    }
                    if (b_hasCompareOp)
                    {
                        // delete the first one too, or not
                        if (!preserveInitialEntry)
                        {
                            aSrcDataTable.Rows[i_outer].Delete();
                        }
                        b_hasCompareOp = false;
                    }
                }
            }

            // we want to inherit the delete state in both the source and filtered data
            if (filteredDataTable.Rows.Count > 0)
            {
                filteredDataTable.AcceptChanges();
            }
            // Committing removes the deleted rows from the source and leaves the rest Unchanged
            // for the next filter.
            aSrcDataTable.AcceptChanges();

            return filteredDataTable;
        }

        private bool compareIsSuccessful(DataRow dataRowA, DataRow dataRowB)
        {
            bool b_result = false;

            // Init must have read entries with ids testNameField and instrNameField; a missing one
            // makes the dictionary lookup throw KeyNotFoundException out of Apply.
            CompareOperator testNameCmpOp = compareOperatorData["testNameField"];

            // this test is not translated, lower case the values
            string s_partNameA = dataRowA[testNameCmpOp.columnIdx].ToString().ToLower();
            string s_partNameB = dataRowB[testNameCmpOp.columnIdx].ToString().ToLower();

            // Only _EQUALS_ and _NOT_EQUALS_ are recognized; any other operator leaves the result
            // false, so the pair is kept. An empty cell reads as empty text, so two empty test
            // names are equal.
            if ("_EQUALS_" == testNameCmpOp.binaryOperator && s_partNameA == s_partNameB)
            {
                b_result = true;
            }
            else if ("_NOT_EQUALS_" == testNameCmpOp.binaryOperator)
            {
                if (s_partNameA != s_partNameB)
                {
                    b_result = true;
                }
            }

            if (b_result)
            {
                // now check the result of the instrument name
                // this test may be translated 
                CompareOperator instrNameCmpOp = compareOperatorData["instrNameField"];

                // lower case the values
                string s_instrNameA = dataRowA[instrNameCmpOp.columnIdx].ToString().ToLower();
                string s_instrNameB = dataRowB[instrNameCmpOp.columnIdx].ToString().ToLower();

                // Translate looks up the lower-cased value and returns null when the map has no
                // entry, which fails the check below.
                if (instrNameCmpOp.doTranslate)
                {
                    s_instrNameA = translationMap.Translate(s_instrNameA);
                    s_instrNameB = translationMap.Translate(s_instrNameB);
                }

                b_result = false;
                // Both instrument values must exist after translation, and neither may be in the
                // ignore list, before the operator is applied. A translated value is compared in
                // the letter case the map stores.
                if ((s_instrNameA != null) && (s_instrNameB != null) && (!instrNameCmpOp.ignoreList.Contains(s_instrNameA)) && (!instrNameCmpOp.ignoreList.Contains(s_instrNameB)))
                {
                    if ("_EQUALS_" == instrNameCmpOp.binaryOperator && s_instrNameA == s_instrNameB)
                    {
                        b_result = true;
                    }
                    else if ("_NOT_EQUALS_" == instrNameCmpOp.binaryOperator)
                    {
                        if (s_instrNameA != s_instrNameB)
                        {
                            b_result = true;
                        }
                    }
                }
            }

            return b_result;
        }
    }
}
