/*
 * Tests the login library in-process against the LOGIN catalog, without the service. A
 * DordevioSession checks login and password against the users table, and GetAgenceIDByUserLogin
 * returns a user's unit number.
 */
using Xunit;

namespace DorreNor.Tests
{
    /// <summary>Job 17, as a library: login against users, unit of a login.</summary>
    public class UserLoginTests
    {
        const string Db_ = "LOGIN";

        [Fact]
        public void LoginChecksUsersAndUnitComesFromTheView()
        {
            // Both tables are emptied first, so only the seeded user and unit exist.
            Db.Query(Db_, "DELETE FROM users; DELETE FROM UNITE_PROD_2");
            Db.Query(Db_, "INSERT INTO UNITE_PROD_2 (NUMUNITE, LIBELLE) VALUES (@p0, @p1)", "7501", "Agence Paris Nord");
            int id = Db.Insert(Db_, "users", "login", "cmartin", "password", "s3cret", "name", "Claire Martin", "NUMUNITE", "7501");

            DordevioSession session = new DordevioSession("cmartin", "s3cret", Db.ConnectionString(Db_));
            Assert.True(session.User.IsValidLogin);
            Assert.Equal(id.ToString(), session.User.Id);
            Assert.Equal("Claire Martin", session.User.UserName);

            // A wrong password is refused with the login-not-found message in the user's status.
            DordevioSession refused = new DordevioSession("cmartin", "wrong", Db.ConnectionString(Db_));
            Assert.False(refused.User.IsValidLogin);
            Assert.Equal("Login introuvable.", refused.User.Status.ApplicationMessage);

            Assert.Equal("7501", DorreNorSvcSettings.GetAgenceIDByUserLogin(Db.ConnectionString(Db_), "cmartin"));
            // An unknown login yields "0", not null.
            Assert.Equal("0", DorreNorSvcSettings.GetAgenceIDByUserLogin(Db.ConnectionString(Db_), "nobody"));
        }
    }
}
