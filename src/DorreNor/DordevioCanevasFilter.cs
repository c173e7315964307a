/*
 * Builds the search filter over the general-information table, declaring the column names it can
 * filter on and the fields offered to the user. Every constructor ends by calling init_instance,
 * which creates the filter fields, attaches DordevioSelectionList lookups to five of them and adds
 * them all to the inherited m_fields list. Values set before that call matter: the agence,
 * verificateur, mission and etat ids become field defaults, the dordevio name is formatted into
 * the source connection string, and replication mode decides both the view and whether the extrait
 * field is added. The bidirectional connection is stored after init_instance and is not used while
 * building fields.
 */
using System;
using System.Runtime.Serialization; // directive needed by all classes in this project

namespace DorreNor
{
    /// <summary>
    /// Filter table bound to T_RENSEIGNEMENTS_GENERAUX_RGE; the view used for reading depends on
    /// replication mode.
    /// </summary>
    [DataContract]
    public class DordevioCanevasFilter : DordevioFilterTable
    {
        /// <summary>
        /// declaration constants parts
        /// </summary>
        public const string RG_table_name = "T_RENSEIGNEMENTS_GENERAUX_RGE";
        /// <summary>
        /// the view 
        /// </summary>
        public const string RG_REPL_view_name = "V_ReplServerConfigFilterCanevas_qry";

        /// <summary>
        /// the view 
        /// </summary>
        public const string RG_view_name = "V_T_RENSEIGNEMENTS_GENERAUX_RGE_import_view_qry";
        public const string CANEVAS_REF = "CANEVAS_REF";
        public const string RGE_ETAT_CANEVAS = "ETAT";
        public const string RGE_UNITE_ID = "RGE_UNITE_ID";
        public const string RGE_DOSSIER = "RGE_DOSSIER";
        /// <summary>
        /// Square brackets quote column names in SQL Server syntax; [Code Postal] needs them
        /// because of its space.
        /// </summary>
        public const string SITE = "[Site]";
        public const string RGE_DATE_DEBUT_VERIF = "RGE_DATE_DEBUT_VERIF";
        public const string RGE_DATE_FIN_VERIF = "RGE_DATE_FIN_VERIF";
        public const string RGE_NUM_VERIF = "RGE_NUM_VERIF";
        public const string RGE_NOM_VERIF = "RGE_NOM_VERIF";
        /// <summary>
        /// Holds two column names joined by '|' and serves as the field name of the vérificateur
        /// filter.
        /// </summary>
        public const string RGE_VERIF = "RGE_NUM_VERIF|RGE_NOM_VERIF";
        public const string RGE_TYPE_PUBLICATION = "RGE_TYPE_PUBLICATION";
        public const string RGE_FLAG_EXTRAIT = "RGE_FLAG_EXTRAIT";
        public const string RGE_TYPE = "RGE_TYPE";
        public const string RGE_CATEGORIE_1_4 = "RGE_CATEGORIE_1_4";
        public const string RGE_INTERVENTION = "Intervention";
        public const string VILLE = "Ville";
        public const string CODE_POSTAL = "[Code Postal]";
        public const string OLD_ID = "OLD_ID";
        public const string ids_rapports = "ids_rapports";
        public const string etablissement = "Etablissement";
        public const string identifiantEquip = "IdentifiantEquip";
        public const string rbq_id = "rbq_id";
        public const string RGE_MISSION = "Mission";

        protected BidirectionalDbConnetion m_db_connection;
        protected bool m_for_replication = false;
        /// <summary>
        /// members part
        /// </summary>
        #region
        protected string m_user_login = "";
        /// <summary>
        /// Ids are kept as text, and "0" is turned into an empty default value by init_instance.
        /// </summary>
        protected string m_agence_id="0";
        protected string m_verificateur_id = "0";
        protected string m_mission_id = "0";
        protected string m_etat_id = "0";
        /// <summary>
        /// Set only by the three-argument constructor, before init_instance, which formats it into
        /// the SourceConnectString setting.
        /// </summary>
        protected string m_dordevio_name = string.Empty;

        #endregion
        /// <summary>
        /// constructors part
        /// </summary>
        #region
        public DordevioCanevasFilter(string defaultUniteId,
                                  string defaultOrdreId)
            : base(RG_table_name, RG_view_name)
        {
            // The ids are set before init_instance because that method copies them once into the
            // default values of the agence and vérificateur fields; changing AgenceID later does
            // not update those fields.
            this.AgenceID = defaultUniteId;
            this.VerificateurID = defaultOrdreId;
            init_instance();
        }

        public DordevioCanevasFilter(string defaultUniteId,
                                  string defaultOrdreId,
                                   string dordevioName)
            : base(RG_table_name, RG_view_name)
        {
            this.AgenceID = defaultUniteId;
            this.VerificateurID = defaultOrdreId;
            m_dordevio_name = dordevioName;
            init_instance();
        }
        /// <summary>
        /// The view is chosen in the base call, and m_for_replication is set before init_instance
        /// so that the extrait field is left out in replication mode.
        /// </summary>
        public DordevioCanevasFilter(bool for_replication)
            : base(RG_table_name,for_replication?RG_REPL_view_name: RG_view_name)
        {
            m_for_replication = for_replication;
           
            init_instance();
        }
        /// <summary>
        /// init_instance runs with the default ids, so the agence and vérificateur fields start
        /// empty; the connection is stored afterwards.
        /// </summary>
        public DordevioCanevasFilter(BidirectionalDbConnetion db_connection)
            : base(RG_table_name, RG_view_name)
        {
            init_instance();
            this.DbConnection = db_connection;
        }
        public DordevioCanevasFilter(BidirectionalDbConnetion db_connection,bool for_replication)
            : base(RG_table_name, RG_view_name)
        {
            // The setter stores the flag and switches base.ViewName, replacing the view given to
            // the base constructor; it must run before init_instance so that the extrait field is
            // skipped.
            this.IsReplicationMode = for_replication;// will assign right view
            init_instance();
            this.DbConnection = db_connection;
        }

        #endregion
        /// <summary>
        /// properties part
        /// </summary>
        #region
        /// <summary>
        /// used as
        /// source filter data set to send to client
        /// view RG_view_name is used else use
        /// RG_REPL_view_name
        /// </summary>
        [DataMember]
        public bool IsReplicationMode
        {
            get { return m_for_replication; }
            set
            {
                m_for_replication = value;
                // True selects the replication view and false the import view; fields already
                // built are not changed, so the extrait field stays as it was when init_instance
                // ran.
                base.ViewName = m_for_replication ? RG_REPL_view_name : RG_view_name;
            }
        }
        [DataMember]
        public string UserFullLoginName
        {
            get { return m_user_login; }
            set
            {
                // Null and empty values are both stored as "".
                if (String.IsNullOrEmpty(value))
                    m_user_login = "";
                else
                    m_user_login = value;
            }
        }
        [DataMember]
        public string AgenceID
        {
            get { return m_agence_id; }
            set 
            {
                m_agence_id = value;
            }
        }

        
        [DataMember]
        public string VerificateurID
        {
            get { return m_verificateur_id; }
            set { m_verificateur_id = value; }
        }

        [DataMember]
        public string MissionID
        {
            get { return m_mission_id; }
            set { m_mission_id = value; }
        }

        [DataMember]
        public string EtatID
        {
            get { return m_etat_id; }
            set { m_etat_id = value; }
        }
        [DataMember]
        public BidirectionalDbConnetion DbConnection
        {
            get { return m_db_connection; }
            set { m_db_connection = value; }
        }
        #endregion
        
        /// <summary>
        /// methodes part
        /// </summary>
        #region 
        private void init_instance()
        {
            // An id of "0" becomes an empty default value and any other id is kept, so AgenceID
            // "12" gives the agence field the value "12".
            string str_agence_id = m_agence_id == "0" ?  "" : m_agence_id.ToString();
            string str_verificateur_id = m_verificateur_id == "0" ? "" : m_verificateur_id.ToString();
            string str_mission_id = m_mission_id == "0" ? "" : m_mission_id.ToString();
            string str_etat_id = m_etat_id == "0" ? "" : m_etat_id.ToString();
            // Each field gets a column name, a value type, a French label, a default value, a
            // comparison and a joining operator, plus a final flag that is false only for the
            // extrait field.
            DordevioFilterField canevas_ref_field = new DordevioFilterField(CANEVAS_REF, typeof(string), "Canevas", "", DordevioCompareOperator.like, DordevioConcatOperator.or, true);
            DordevioFilterField eta_field = new DordevioFilterField(etablissement, typeof(string), "Établissement", "", DordevioCompareOperator.like, DordevioConcatOperator.or, true);
            DordevioFilterField site_field = new DordevioFilterField(SITE, typeof(string), "Réf. site", "", DordevioCompareOperator.like, DordevioConcatOperator.or, true);
            DordevioFilterField ville_field = new DordevioFilterField(VILLE, typeof(string), VILLE, "", DordevioCompareOperator.like, DordevioConcatOperator.or, true);
            DordevioFilterField cp_field = new DordevioFilterField(CODE_POSTAL, typeof(string), "Code postal", "", DordevioCompareOperator.like, DordevioConcatOperator.or, true);
            DordevioFilterField unite_field = new DordevioFilterField(RGE_UNITE_ID, typeof(string), "Agence", str_agence_id, DordevioCompareOperator.equal, DordevioConcatOperator.or, true);
            DordevioFilterField dossier_field = new DordevioFilterField(RGE_DOSSIER, typeof(string), "Dossier", "", DordevioCompareOperator.like, DordevioConcatOperator.or, true);
            DordevioFilterField int_field = new DordevioFilterField(RGE_INTERVENTION, typeof(string), "N° Intervention", "", DordevioCompareOperator.like, DordevioConcatOperator.or, true);
            DordevioFilterField activite_field = new DordevioFilterField(RGE_MISSION, typeof(string), RGE_MISSION, str_mission_id, DordevioCompareOperator.like, DordevioConcatOperator.or, true);
            DordevioFilterField verificateur_field = new DordevioFilterField(RGE_VERIF, typeof(string), "Vérificateur", str_verificateur_id, DordevioCompareOperator.equal, DordevioConcatOperator.or, true);
            DordevioFilterField dateverificationDebut_field = new DordevioFilterField(RGE_DATE_DEBUT_VERIF, typeof(DateTime), "Date début vérif.", "", DordevioCompareOperator.greater_than_or_equal, DordevioConcatOperator.or, true);
            DordevioFilterField dateverificationFin_field = new DordevioFilterField(RGE_DATE_FIN_VERIF, typeof(DateTime), "Date fin vérif.", "", DordevioCompareOperator.less_than_or_equal, DordevioConcatOperator.or, true);
            DordevioFilterField rpp_ref_field = new DordevioFilterField(ids_rapports, typeof(string), "Réf. Rapports", "", DordevioCompareOperator.equal, DordevioConcatOperator.or, true);
            DordevioFilterField old_id_field = new DordevioFilterField(OLD_ID, typeof(string), "Ancien Dordevio", "", DordevioCompareOperator.like, DordevioConcatOperator.or, true);
            DordevioFilterField canevas_etat_field = new DordevioFilterField(RGE_ETAT_CANEVAS, typeof(string), "Etat", str_etat_id, DordevioCompareOperator.equal, DordevioConcatOperator.or, true);
            // The extrait and objet fields are joined with and; every other field uses or.
            DordevioFilterField is_extrait_field = new DordevioFilterField(RGE_FLAG_EXTRAIT,  typeof(bool), "Extrait", "0", DordevioCompareOperator.equal, DordevioConcatOperator.and, false);
            DordevioFilterField r_rbq_filter_field = new DordevioFilterField(rbq_id, typeof(string), "Objet", string.Empty, DordevioCompareOperator.equal, DordevioConcatOperator.and, true);
            DordevioFilterField equip_filter_field = new DordevioFilterField(identifiantEquip, typeof(string), "Identifiant Objet", "", DordevioCompareOperator.like, DordevioConcatOperator.or, true);
            
            
            // The agence, vérificateur and etat lookups get no connection string here, so their
            // IsReadyToLoad stays false until one is assigned.
            unite_field.SelectionList = new DordevioSelectionList();
            unite_field.SelectionList.NameFieldName = "LIBELLE";
            unite_field.SelectionList.ValueFieldName = "NUMUNITE";
            unite_field.SelectionList.TableName = "UNITE_PROD_2";

            verificateur_field.SelectionList = new DordevioSelectionList();
            // The name column is an SQL expression joining NOM and PRENOM with a space;
            // SqlSelectString places it unchanged in both the SELECT list and the ORDER BY clause.
            verificateur_field.SelectionList.NameFieldName = "NOM + N' ' + PRENOM";
            verificateur_field.SelectionList.ValueFieldName = "NOORDRE";
            verificateur_field.SelectionList.TableName = "ACTEUR_BELNOTIX_2";

            activite_field.SelectionList = new DordevioSelectionList();
            // The mission and objet lookups read from the source database: the SourceConnectString
            // setting is passed through String.Format with m_dordevio_name as argument 0. The
            // setting must exist, because ToString on a missing entry throws.
            activite_field.SelectionList.ConnectionString = String.Format (
                                System.Web.Configuration.WebConfigurationManager.AppSettings["SourceConnectString"].ToString(),m_dordevio_name);
            activite_field.SelectionList.NameFieldName = "MSS_LIBELLE";
            activite_field.SelectionList.ValueFieldName = "MSS_ORDRE";
            // REF_MISSION_MSS is the one table that SqlSelectString orders by the code column,
            // here MSS_ORDRE.
            activite_field.SelectionList.TableName = "REF_MISSION_MSS";

            canevas_etat_field.SelectionList = new DordevioSelectionList();
            canevas_etat_field.SelectionList.NameFieldName = "LIBELLE";
            canevas_etat_field.SelectionList.ValueFieldName = "NUMETAT";
            canevas_etat_field.SelectionList.TableName = RGE_ETAT_CANEVAS;

            r_rbq_filter_field.SelectionList = new DordevioSelectionList();
            r_rbq_filter_field.SelectionList.ConnectionString = string.Format(System.Web.Configuration.WebConfigurationManager.AppSettings["SourceConnectString"].ToString(), m_dordevio_name);
            // The name is a correlated sub-query that appends, in brackets, the labels of the
            // missions linked to each level-1 rubrique, each cut before its '-'; since
            // SqlSelectString also uses it in ORDER BY, rows are sorted on that combined text.
            r_rbq_filter_field.SelectionList.NameFieldName = "rbq1.rbq_libelle +' ('+ (SELECT  Stuff((SELECT N', ' + substring(mss.mss_libelle,0,charindex('-',mss.mss_libelle) -1) FROM ref_mission_mss mss inner join t_r_rubrique_mission_rbm rbm on mss.mss_id=rbm.mss_id inner join ref_rubrique_rbq rbq on rbm.rbq_id=rbq.rbq_id where rbq.rbq_niveau=1 and rbq.rbq_id=rbq1.rbq_id order by mss.mss_libelle FOR XML PATH(''),TYPE).value('text()[1]','nvarchar(max)'),1,2,N'') as libelle_missions ) +')'";
            r_rbq_filter_field.SelectionList.ValueFieldName = "rbq1.rbq_id";
            // The table name carries a WHERE clause, which fits because SqlSelectString puts ORDER
            // BY after it: SELECT <name expression>, rbq1.rbq_id FROM REF_RUBRIQUE_RBQ rbq1 where
            // rbq1.RBQ_NIVEAU=1 ORDER BY <name expression>.
            r_rbq_filter_field.SelectionList.TableName = "REF_RUBRIQUE_RBQ rbq1 where rbq1.RBQ_NIVEAU=1";
          
            // Fields are added in this order, which becomes the order of m_fields.
            m_fields.Add(canevas_ref_field);
            m_fields.Add(verificateur_field);
            m_fields.Add(eta_field);
            m_fields.Add(dateverificationDebut_field);
            m_fields.Add(site_field);
            m_fields.Add(dateverificationFin_field);
            m_fields.Add(ville_field);
            m_fields.Add(rpp_ref_field);
            m_fields.Add(cp_field);
            m_fields.Add(old_id_field);
            m_fields.Add(unite_field);
            m_fields.Add(canevas_etat_field);
            m_fields.Add(dossier_field);
            m_fields.Add(r_rbq_filter_field);
            m_fields.Add(int_field);
            m_fields.Add(equip_filter_field);
            m_fields.Add(activite_field);
            // The extrait field, with its fixed default "0", is added only outside replication
            // mode.
            if (!m_for_replication)
                m_fields.Add(is_extrait_field);

        }
        #endregion
    }
}
