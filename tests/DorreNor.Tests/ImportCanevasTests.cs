/*
 * Checks the import tree in-process, without the service. The ImportCanevas tree holds 22 table
 * items below the root, and each has a generated SELECT joined to the root and restricted by
 * SqlFilterCondition. BulkCopy run without settings fails and reports the failure in Status.
 */
using System.Linq;
using CanevasImportExport;
using Xunit;

namespace DorreNor.Tests
{
    public class ImportCanevasTests
    {
        /// <summary>
        /// Counts items at every depth by recursion: each level adds its own Count plus the totals
        /// of its children.
        /// </summary>
        static int Count(ImportDataItemList items)
        {
            return items.Count + items.Sum(item => Count(item.Children));
        }

        [Fact]
        public void TreeHoldsTheCanevasTablesAndTheirSelects()
        {
            ImportCanevas root = ImportCanevas.Instance;
            root.SqlFilterCondition = "rg.CANEVAS_ID = 42";

            Assert.Equal(22, Count(root.Children));
            Assert.StartsWith("SET DATEFORMAT ymd; SELECT rg.CANEVAS_ID, rg.CANEVAS_REF", root.SqlSelectString);
            Assert.EndsWith(" FROM T_RENSEIGNEMENTS_GENERAUX_RGE As rg  WHERE(rg.CANEVAS_ID = 42)", root.SqlSelectString);

            ImportDataItem ni1 = root.Children["T_LOCALISATION_LOC"].Children["T_NIVEAU1_NI1"];
            Assert.Equal(2, ni1.NestLevel);
            string select = ni1.SqlSelectString;
            // Child SELECTs alias their own id as NI1_OLD_ID and never read a stored NI1_OLD_ID
            // column. T_LETTRE_LTR's SELECT has no _OLD_ID at all.
            Assert.Contains(", item.NI1_ID as NI1_OLD_ID FROM T_NIVEAU1_NI1 AS item INNER JOIN T_RENSEIGNEMENTS_GENERAUX_RGE AS rg on rg.CANEVAS_ID = item.CANEVAS_ID  WHERE(rg.CANEVAS_ID = 42)", select);
            Assert.DoesNotContain("item.NI1_OLD_ID", select);
            Assert.DoesNotContain("_OLD_ID", root.Children["T_ADRESSE_ADR"].Children["T_LETTRE_LTR"].SqlSelectString);
        }

        [Fact]
        public void BulkCopyWithoutSettingsReportsInStatus()
        {
            ImportCanevas root = ImportCanevas.Instance;
            // With no settings, BulkCopy returns false and puts the failure text in Status instead
            // of throwing.
            Assert.False(root.BulkCopy());
            Assert.Contains("Echec à obtenir le dataset.", root.Status.Status.ApplicationMessage);
        }
    }
}
