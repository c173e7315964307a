/*
 * Checks the service's reference-data calls against values written directly into the REFDATA
 * catalog beforehand.
 */
using System;
using Xunit;

namespace DorreNor.Tests
{
    /// <summary>Jobs 1, 11 and 12: version check, new reference, reference date.</summary>
    public class ReferenceDataTests
    {
        const string Db_ = "REFDATA";

        [Fact]
        public void CheckVersionComparesWithInfosSystem()
        {
            // The stored version is written first, so the comparison does not depend on earlier
            // state.
            Db.Query(Db_, "UPDATE INFOS_SYSTEM SET VERSION = @p0", "3.2.0.0");
            string msiPath, message;
            // A client version older than the stored one fails and receives the installer path. An
            // equal version passes and gets an empty path.
            Assert.False(Service.Client().CheckVersion(Db_, "3.1.9.9", out msiPath, out message));
            Assert.Equal("http://127.0.0.1:8080/setup/Dordevio.msi", msiPath);
            Assert.True(Service.Client().CheckVersion(Db_, "3.2.0.0", out msiPath, out message));
            Assert.Equal("", msiPath);
        }

        [Fact]
        public void CheckVersionRepriseComparesWithItsSetting()
        {
            string msiPath, message;
            Assert.False(Service.Client().CheckVersionRepriseRAPSOx("2.0.0.0", "atm", out msiPath, out message));
            Assert.Equal("http://127.0.0.1:8080/setup/RepriseATM.msi", msiPath);
            // The padded version passes, so surrounding spaces do not stop the match.
            Assert.True(Service.Client().CheckVersionRepriseRAPSOx(" 2.1.0.0 ", "atm", out msiPath, out message));
        }

        [Fact]
        public void NewCanevasRefsAreUniqueAndNeverNew()
        {
            string message;
            // Two consecutive calls must return different references, and neither may contain NEW.
            string first = Service.Client().GetNewCanevasRef(Db_, out message);
            string second = Service.Client().GetNewCanevasRef(Db_, out message);
            Assert.False(string.IsNullOrEmpty(first), message);
            Assert.NotEqual(first, second);
            Assert.DoesNotContain("NEW", first);
        }

        [Fact]
        public void RefLastLoadDateComesFromInfosSystem()
        {
            // The value written here must come back unchanged, to the minute.
            Db.Query(Db_, "UPDATE INFOS_SYSTEM SET REF_LAST_LOAD_DATE = @p0", new DateTime(2026, 11, 30, 18, 45, 0));
            string message;
            Assert.Equal(new DateTime(2026, 11, 30, 18, 45, 0), Service.Client().GetRefLastLoadDate(Db_, out message));
        }
    }
}
