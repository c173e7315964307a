/*
 * Clears RGE_FLAG_EXTRAIT on filtered rows whose lock is not confirmed, three minutes after
 * ActivateTimer is called. ActivateTimer starts a timer for the stored filter. When it fires,
 * Unlock stops the timer and runs the UPDATE, then ConfirmTimeOut is raised. Errors go into Status
 * instead of being thrown, and Dispose stops and releases the timer.
 */
using System;
using System.Timers;

namespace DorreNor
{
    // Gère le temps mort avant la confirmation d'un rapport après l'avoir ouvert de l'extérieur.
    public class RGLockConfirmTimeOut : IDisposable
    {
        #region member data

        /// <summary>
        /// The interval in milliseconds: 180000 ms is 3 minutes.
        /// </summary>
        private const int CONFIRM_LOCK_TIMEOUT = 180000;
        private Timer m_timer = null;

        #endregion member data

        #region Events

        /// <summary>
        /// Raised after Unlock has finished, on the timer's thread-pool thread, so handlers can
        /// read Status to see the outcome.
        /// </summary>
        public event ConfirmLockTimeOutHandler ConfirmTimeOut; 

        #endregion Events

        #region member data
        private ServiceStatus m_status = new ServiceStatus();
        /// <summary>
        /// An SQL condition inserted verbatim into the UPDATE's WHERE clause; it may refer to the
        /// target table through the alias rg.
        /// </summary>
        private string m_str_filter = "";
        private string m_connect_string = "";
        #endregion member data

        #region Constructors

        // connect_string: the server connection string that LockRG formatted with the dordevio name.
        public RGLockConfirmTimeOut(string str_filter, string connect_string)
        {
            Filter = str_filter;
            m_connect_string = connect_string;
        }

        #endregion Constructors

        #region Properties

        public ServiceStatus Status { get { return m_status; } }

        public string Filter { get { return m_str_filter; } set { m_str_filter = value; } }

        /// <summary>
        /// Created on first access with the 3-minute interval. AutoReset keeps its default, so the
        /// timer repeats until stopped, but Unlock stops it on the first tick.
        /// </summary>
        private Timer ConfirmTimer 
        {
            get
            {
                if (m_timer == null)
                {
                    m_timer = new Timer();
                    m_timer.Interval = CONFIRM_LOCK_TIMEOUT;
                }
                return m_timer;
            }
        } 

        #endregion Properties

        // Methods
        public bool ActivateTimer()
        {
            // Returns false without starting anything when Filter is empty. Each call subscribes
            // the handler again, so calling this twice on one instance makes the tick run Unlock
            // and raise ConfirmTimeOut twice.
            LogManager.Debug("RGLockConfirmTimeOut_ActivateTimer_Begin");

            if (string.IsNullOrEmpty(Filter))
            {
                return false; 
            }

            if (ConfirmTimer == null)
            {
                return false; 
            }

            ConfirmTimer.Elapsed += new ElapsedEventHandler(ConfirmTimer_Elapsed); 
            ConfirmTimer.Start(); 

            LogManager.Debug("RGLockConfirmTimeOut_ActivateTimer_End");

            return true; 
        }

        internal void Unlock()
        {
            LogManager.Debug("RGLockConfirmTimeOut_Unlock_Begin");

            this.ConfirmTimer.Stop();

            // Status is reset at the start so it reflects only this run.
            this.m_status.Initialize();

            if (string.IsNullOrEmpty(this.Filter))
            {
                this.m_status.ApplicationMessage = "LockTimeOut: Aucun filtre spécifié.";
                return;
            }
            // The one connection string is passed for both settings arguments.
            DorreNorSvcSettings settings = new DorreNorSvcSettings(m_connect_string, m_connect_string);

            var conn = settings.BirectionalConnection.OpenServerDbConnetion();

            if (conn == null)
            {
                this.m_status.ApplicationMessage = "LockTimeOut: Impossible d'ouvrir la connexion aux données.";
                return ;
            }

            string table_name = CanevasImportExport.ImportRG_enum.TableName(CanevasImportExport.Import_canevas_table_names.T_RENSEIGNEMENTS_GENERAUX_RGE);

            // Only rows that match Filter and whose RGE_FLAG_VERROU_CONFIRME is not 1 get
            // RGE_FLAG_EXTRAIT=0. Under SQL comparison rules a NULL confirmation flag also fails
            // != 1, so those rows stay unchanged as well.
            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(
                "UPDATE " + table_name + " SET "
                + " RGE_FLAG_EXTRAIT=0 "
                + " FROM " + table_name + " AS rg "
                + " WHERE("
                + Filter
                + ")AND("
                + "rg.RGE_FLAG_VERROU_CONFIRME != 1"
                + ")",
                conn
            );

            cmd.CommandTimeout = DorreNorService.SqlCommandTimeout;
            // SQL errors and other exceptions are stored in Status instead of propagating, so
            // ConfirmTimeOut handlers can see what happened.
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (System.Data.SqlClient.SqlException se)
            {
                this.m_status.DbSqlException = se;
            }
            catch (System.Exception ae)
            {
                this.m_status.ApplicationException = ae;
            }
            finally
            {
                // On every path the connection and command are closed and disposed, and afterwards
                // the connection's pool is cleared so its pooled connections are not reused.
                conn.Close();
                cmd.Dispose();
                conn.Dispose();
                System.Data.SqlClient.SqlConnection.ClearPool(conn);
                LogManager.Debug("RGLockConfirmTimeOut_Unlock_End");
            }
        }

        // Event Handlers
        private void ConfirmTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Unlock stops the timer before doing its work, so each activation clears the flags
            // and raises the event once.
            Unlock();
            
            if (ConfirmTimeOut != null)
            {
                ConfirmTimeOut(this);
            }
        }

        // IDisposable Members

        public void Dispose()
        {
            // m_timer is tested directly because the ConfirmTimer getter would create a timer only
            // to dispose it. Any exception from stopping or disposing is ignored.
            if (m_timer != null)
            {
                try
                {
                    ConfirmTimer.Stop(); 
                    ConfirmTimer.Dispose(); 
                }
                catch (System.Exception)
                {}
            }
        }
    }
}
