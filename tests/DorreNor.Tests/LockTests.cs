/*
 * Covers canevas locking through the service. LockRG with true flags a canevas as extracted by a
 * user and stamps a lock date; ConfirmLockRG marks that lock confirmed; LockRG with false releases
 * it. Only the holder may confirm or release. Other users get refusal text in the status's
 * ApplicationMessage while the out message stays empty. A second test waits past three minutes to
 * see an unconfirmed lock dropped and a confirmed one kept.
 */
using System;
using System.Threading;
using Xunit;

namespace DorreNor.Tests
{
    /// <summary>Job 7: LockRG, ConfirmLockRG, IsAlreadyImported and the release of an unconfirmed lock.</summary>
    public class LockTests
    {
        const string Db_ = "LOCKS";

        /// <summary>
        /// Every call must leave the out message empty. Refusals show only in the returned status
        /// text, which the caller compares.
        /// </summary>
        static string Lock(string filter, bool flag_lock, string user)
        {
            string message;
            ServiceStatus status = Service.Client().LockRG(new DorreNorSvcSettings(), filter, flag_lock, user, Db_, out message);
            Assert.Equal("", message);
            return status.ApplicationMessage;
        }

        [Fact]
        public void LockConfirmAndUnlock()
        {
            int id = Db.Insert(Db_, "T_RENSEIGNEMENTS_GENERAUX_RGE", "CANEVAS_REF", "MS7001", "RGE_FLAG_EXTRAIT", false);
            string filter = "rg.CANEVAS_ID = " + id;

            // Null or empty status text means success.
            Assert.True(string.IsNullOrEmpty(Lock(filter, true, "alice")));
            // IsAlreadyImported returns the holder's login while the canevas is locked, and null
            // once it is released.
            Assert.Equal("alice", Service.Client().IsAlreadyImported(id.ToString(), Db_));
            Assert.Equal(true, Db.Scalar(Db_, "SELECT RGE_FLAG_EXTRAIT FROM T_RENSEIGNEMENTS_GENERAUX_RGE WHERE CANEVAS_ID = @p0", id));
            Assert.IsType<DateTime>(Db.Scalar(Db_, "SELECT RGE_VERROU_DATE FROM T_RENSEIGNEMENTS_GENERAUX_RGE WHERE CANEVAS_ID = @p0", id));
            // A second user cannot lock a canevas that is already locked.
            Assert.Equal("Impossible de verrouiller le canevas", Lock(filter, true, "bob"));

            string message;
            Assert.True(string.IsNullOrEmpty(Service.Client().ConfirmLockRG(new DorreNorSvcSettings(), filter, "alice", Db_, out message).ApplicationMessage));
            Assert.Equal("Impossible de confirmer le lock du canevas", Service.Client().ConfirmLockRG(new DorreNorSvcSettings(), filter, "bob", Db_, out message).ApplicationMessage);
            Assert.Equal(true, Db.Scalar(Db_, "SELECT RGE_FLAG_VERROU_CONFIRME FROM T_RENSEIGNEMENTS_GENERAUX_RGE WHERE CANEVAS_ID = @p0", id));

            // Release is refused to other users. After the holder releases it, RGE_EXTRAIT_NOM is
            // back to NULL.
            Assert.Equal("Impossible de déverrouiller le canevas", Lock(filter, false, "bob"));
            Assert.True(string.IsNullOrEmpty(Lock(filter, false, "alice")));
            Assert.Null(Service.Client().IsAlreadyImported(id.ToString(), Db_));
            Assert.Equal(DBNull.Value, Db.Scalar(Db_, "SELECT RGE_EXTRAIT_NOM FROM T_RENSEIGNEMENTS_GENERAUX_RGE WHERE CANEVAS_ID = @p0", id));
        }

        [Fact]
        public void UnconfirmedLockIsReleasedAfterThreeMinutes()
        {
            int unconfirmed = Db.Insert(Db_, "T_RENSEIGNEMENTS_GENERAUX_RGE", "CANEVAS_REF", "MS7002", "RGE_FLAG_EXTRAIT", false);
            int confirmed = Db.Insert(Db_, "T_RENSEIGNEMENTS_GENERAUX_RGE", "CANEVAS_REF", "MS7003", "RGE_FLAG_EXTRAIT", false);
            Lock("rg.CANEVAS_ID = " + unconfirmed, true, "carol");
            Lock("rg.CANEVAS_ID = " + confirmed, true, "carol");
            string message;
            Service.Client().ConfirmLockRG(new DorreNorSvcSettings(), "rg.CANEVAS_ID = " + confirmed, "carol", Db_, out message);

            // 190 seconds is three minutes plus ten seconds of margin, so this test alone takes
            // over three minutes to run.
            Thread.Sleep(TimeSpan.FromSeconds(190));
            Assert.Equal(false, Db.Scalar(Db_, "SELECT RGE_FLAG_EXTRAIT FROM T_RENSEIGNEMENTS_GENERAUX_RGE WHERE CANEVAS_ID = @p0", unconfirmed));
            Assert.Equal(true, Db.Scalar(Db_, "SELECT RGE_FLAG_EXTRAIT FROM T_RENSEIGNEMENTS_GENERAUX_RGE WHERE CANEVAS_ID = @p0", confirmed));
        }
    }
}
