/*
 * Removes rows that match an earlier row in every configured column. Init collects column indexes
 * from the columnCompare elements of the filter's XML. Apply compares each live row with every
 * later live row through isDuplicate. It marks matches deleted in the source table, can copy them
 * to a table it returns, and then commits so the deleted rows disappear. Prop data is refused, so
 * this filter works from its XML settings alone.
 */
using System.Data;
using System.Xml;
using System.Collections.Generic;

namespace genCfg
{
    public class BasicDups : Filter
    {
        /// <summary>
        /// Column indexes that two rows must agree on to count as duplicates; Init rejects repeats,
        /// so each index is held once.
        /// </summary>
        private HashSet<int> columnIdxSet;

        public BasicDups() : base()
        {
            columnIdxSet = new HashSet<int>();
        }

        public override bool Init(XmlReader aXmlReader)
        {
            bool b_result = true;
            try
            {
                // ReadToFollowing scans from the reader's current position to the end of the
                // document, so every later columnCompare element is taken, not only those inside
                // one filter element. A missing or non-numeric index attribute makes TryParse
                // fail, and the exception thrown below is turned into lastError.
                while (aXmlReader.ReadToFollowing("columnCompare"))
                {
                    int i_index = -1;

                    // read the elements of 'columnCompare'
                    b_result = int.TryParse(aXmlReader.GetAttribute("index"), out i_index);
                    if (!b_result)
                    {
                        throw new System.ArgumentException("columnCompare element has an invalid 'index' attribute");
                    }

                    // make sure the column index hasn't already been defined
                    if (columnIdxSet.Contains(i_index))
                    {
                        throw new System.ArgumentException("columnCompare element attribute index '" + i_index + "' already defined.");
                    }

                    columnIdxSet.Add(i_index);
                }
            }
            catch (System.Exception ex)
            {
                // Indexes added before the failing element stay in columnIdxSet.
                b_result = false;
                lastError = "Filter initialization failed.  " + ex.GetType() + " exception caught in BasicDups.Init().  Msg: '" + ex.Message;
            }

            return b_result;
        }

        public override bool SetPropData(object aObject)
        {
            lastError = "Prop data is not supported for this object";
            return false;
        }

        public override DataTable Apply(DataTable aSrcDataTable)
        {
            // Clone copies only the schema, so the returned table starts empty with columns that
            // ImportRow can fill.
            DataTable dupsDataTable = aSrcDataTable.Clone();
            bool b_hasDups = false;
            for (int i_outer = 0; i_outer < aSrcDataTable.Rows.Count; i_outer++)
            {
                // Only Unchanged rows take part. Delete on an Unchanged row just marks it Deleted
                // and leaves it in Rows, so loop indexes stay valid and removed rows are skipped.
                // This relies on the source table having been committed before Apply.
                if (DataRowState.Unchanged == aSrcDataTable.Rows[i_outer].RowState)
                {
                    for (int i_inner = i_outer + 1; i_inner < aSrcDataTable.Rows.Count; i_inner++)
                    {
                        // Example with one compared column holding A, B, A, A: outer row 0 matches
                        // rows 2 and 3 and both are deleted. Row 0 is deleted too unless
                        // preserveInitialEntry is set, and later passes skip rows 2 and 3 because
                        // they are now Deleted.
                        if ((DataRowState.Unchanged == aSrcDataTable.Rows[i_inner].RowState) && isDuplicate(aSrcDataTable.Rows[i_outer], aSrcDataTable.Rows[i_inner]))
                        {
                            if (exportFilteredEntry)
                            {
                                // Only the later matching rows are copied; the first row of a
                                // group is never exported, even when it is deleted below.
                                dupsDataTable.ImportRow(aSrcDataTable.Rows[i_inner]);
                            }
                            aSrcDataTable.Rows[i_inner].Delete();
                            b_hasDups = true;
                        }
                    }
                    if (b_hasDups)
                    {
                        // delete the first one too, or not
                        if (!preserveInitialEntry)
                        {
                            aSrcDataTable.Rows[i_outer].Delete();
                        }
                        b_hasDups = false;
                    }
                }
            }

            // we want to inherit the delete state in both the source and filtered data
            if (dupsDataTable.Rows.Count > 0)
            {
                dupsDataTable.AcceptChanges();
            }
            // AcceptChanges removes the rows marked Deleted from the source, so the caller and any
            // next filter see only the survivors, all Unchanged.
            aSrcDataTable.AcceptChanges();

            return dupsDataTable;
        }

        private bool isDuplicate(DataRow dataRowA, DataRow dataRowB)
        {
            bool b_result = true;

            // compares all the columns
            foreach (int columnIdx in columnIdxSet)
            {
                // object.Equals compares boxed cell values by value, and DBNull matches DBNull.
                // With no configured columns the loop never runs and every pair counts as a
                // duplicate.
                if (!(object.Equals(dataRowA[columnIdx],dataRowB[columnIdx])))
                {
                    b_result = false;
                    break;
                }
            }

            return b_result;
        }
    }
}
