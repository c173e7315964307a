/*
 * Describes which tables and columns move when a canevas is imported, then copies rows into local
 * tables with SqlBulkCopy. ImportRG_enum turns enum values into table and column names. It groups
 * the tables into three flat lists and gives, for each table, its direct child tables and its
 * ordered column list, starting from RG_root_table_name. ImportDataItem holds one copy job: a
 * destination table, a source expression, a field list and a filter, from which SqlSelectString
 * builds the query; its BulkCopy writes the first table of the settings' dataset into the
 * destination. ImportDataItemList collects these jobs, finds one by destination name and runs them
 * in list order, while each ImportDataItemStatus carries one job's table name and outcome.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DorreNor;

// Le nom des tables d'import canevas et/ou rapport !

namespace CanevasImportExport
{
    // ====================================================================================
    public static class ImportRG_enum
    {
        // ------------------------------------------------------
        public static string TableName(Import_canevas_table_names enum_value)
        {
            // Enum.GetName returns the member identifier exactly as declared, so the table name
            // used later is the member name itself, e.g. T_PHOTO_PHT. An integer cast to the enum
            // that matches no member gives null here instead of throwing.
            return Enum.GetName(typeof(Import_canevas_table_names), enum_value);
        }
        public static string FieldName(Import_rg_field_names field_enum_value)
        {
            // Same lookup for columns. Every column list in TableColumnNames is built from these
            // names, so each enum member name must match its database column name character for
            // character.
            return Enum.GetName(typeof(Import_rg_field_names), field_enum_value);
        }
        // ------------------------------------------------------

        public static string RG_root_table_name { get { return TableName(Import_canevas_table_names.T_RENSEIGNEMENTS_GENERAUX_RGE); } }
        /// <summary>
        /// Each read builds a new list, so a caller may add to or remove from the result without
        /// changing later reads. These eight tables are exactly what ChildTableNames returns for
        /// the root table.
        /// </summary>
        public static List<string> Level1TableNames
        {
            get
            {
                List<string> str_ary = new List<string>() {
					        TableName (Import_canevas_table_names.T_PHOTO_PHT),
					        TableName (Import_canevas_table_names.T_ADRESSE_ADR),
					        TableName (Import_canevas_table_names.T_OBSERVATION_OBS),
					        TableName (Import_canevas_table_names.T_LOCALISATION_LOC),
                            TableName (Import_canevas_table_names.T_FAMILLE_LOCAL_FLL),
					        TableName (Import_canevas_table_names.T_DOCUMENTS_JOINTS_DJS),
					        TableName (Import_canevas_table_names.T_RUBRIQUE_LOCAL_RLL),
					        TableName (Import_canevas_table_names.T_MS_ZONE_MSZN)
				        };
                return str_ary;
            }
        }

        /// <summary>
        /// A flat grouping kept apart from ChildTableNames. In that tree T_NIVEAU1_NI1 is reached
        /// through T_LOCALISATION_LOC and T_LETTRE_LTR through T_ADRESSE_ADR, so editing one of the
        /// two does not update the other.
        /// </summary>
        public static List<string> Level2TableNames
        {
            get
            {
                List<string> str_ary = new List<string>() {
					        TableName (Import_canevas_table_names.T_NIVEAU1_NI1),
					        TableName (Import_canevas_table_names.T_NIVEAU2D_NI2D),
					        TableName (Import_canevas_table_names.T_NIVEAU2V_NI2V),
					        TableName (Import_canevas_table_names.T_NIVEAU3_NI3),
                            TableName (Import_canevas_table_names.T_LETTRE_LTR)
				        };
                return str_ary;
            }
        }

        /// <summary>
        /// All nine tables in this group are leaves in ChildTableNames, which returns an empty list
        /// for each of them.
        /// </summary>
        public static List<string> Level3TableNames
        {
            get
            {
                List<string> str_ary = new List<string>() {
					        TableName (Import_canevas_table_names.T_RAPPORT_RPT),
					        TableName (Import_canevas_table_names.T_PROPRIETE_LOCAL_PRL),
					        TableName (Import_canevas_table_names.T_R_OBSERVATION_NIVEAU3_ON3),
					        TableName (Import_canevas_table_names.T_R_FAMILLE_LOCAL_RUBRIQUE1_FLR1),
					        TableName (Import_canevas_table_names.T_R_FAMILLE_LOCAL_RUBRIQUE2D_FLR2D),
					        TableName (Import_canevas_table_names.T_R_FAMILLE_LOCAL_RUBRIQUE2V_FLR2V),
					        TableName (Import_canevas_table_names.T_R_FAMILLE_LOCAL_RUBRIQUE3_FLR3),
					        TableName (Import_canevas_table_names.T_R_ZONE_LOCALISATION_ZNL),
					        TableName (Import_canevas_table_names.T_R_ZONE_OBSERVATION_ZNO)
				        };
                return str_ary;
            }
        }

        /// <summary>
        /// Obtenir la liste des tables et leurs niveaux enfants
        /// </summary>
        /// <param name="table_name"></param>
        /// <returns></returns>
        public static List<string> ChildTableNames(string table_name)
        {
            // Every rejected input gets a fresh empty list, so callers can iterate the result
            // without a null check.
            List<string> list = new List<string>(); // Pour ne pas retourné nulle en cas d'erreur ! 
            if (string.IsNullOrEmpty(table_name))
                return list;
            // Enum.IsDefined with a string compares member names with exact case, so 't_photo_pht'
            // or a numeric string such as '3' is rejected here and gives the empty list. Only an
            // exact member name reaches Enum.Parse, which therefore cannot throw.
            if (!Enum.IsDefined(typeof(Import_canevas_table_names), table_name))
                return list;

            // Convert to Enum
            Import_canevas_table_names table_enum_value = (Import_canevas_table_names)(Enum.Parse(typeof(Import_canevas_table_names), table_name));

            // List of valid table for Export/Import
            return ChildTableNames(table_enum_value);
        }

        /// <summary>
        /// Obtenir la liste des tables et leurs niveaux enfants
        /// </summary>
        /// <param name="table_enum_value"></param>
        /// <returns></returns>
        public static List<string> ChildTableNames(Import_canevas_table_names table_enum_value)
        {
            // Returns direct children only, so a caller that needs the whole tree calls again for
            // each child. From the root the deepest chain is RGE → LOC → NI1 → NI2D → NI2V → NI3 →
            // FLR3, ON3 or PRL, which is six links below the root.
            List<string> list = new List<string>(); // Pour ne pas retourné nulle en cas d'erreur ! 
            // Each branch builds its list in a fixed order, and callers receive the children in
            // that order. The root case hands back Level1TableNames, which is already a fresh
            // list.
            switch (table_enum_value)
            {
                // Le Niveau 1
                case Import_canevas_table_names.T_RENSEIGNEMENTS_GENERAUX_RGE: return Level1TableNames;

                // Les tables n'ont pas des sous-tables
                case Import_canevas_table_names.T_PHOTO_PHT:
                case Import_canevas_table_names.T_LETTRE_LTR:
                case Import_canevas_table_names.T_RAPPORT_RPT:
                case Import_canevas_table_names.T_PROPRIETE_LOCAL_PRL:
                case Import_canevas_table_names.T_R_FAMILLE_LOCAL_RUBRIQUE1_FLR1:
                case Import_canevas_table_names.T_R_FAMILLE_LOCAL_RUBRIQUE2D_FLR2D:
                case Import_canevas_table_names.T_R_FAMILLE_LOCAL_RUBRIQUE2V_FLR2V:
                case Import_canevas_table_names.T_R_FAMILLE_LOCAL_RUBRIQUE3_FLR3:
                case Import_canevas_table_names.T_R_OBSERVATION_NIVEAU3_ON3:

                case Import_canevas_table_names.T_FAMILLE_LOCAL_FLL:
                case Import_canevas_table_names.T_DOCUMENTS_JOINTS_DJS:
                case Import_canevas_table_names.T_RUBRIQUE_LOCAL_RLL:
                case Import_canevas_table_names.T_R_ZONE_LOCALISATION_ZNL:
                case Import_canevas_table_names.T_R_ZONE_OBSERVATION_ZNO:
                    // All fourteen labels above fall through to this single return of the fresh
                    // empty list, so these tables are leaves of the tree.
                    return list;

                // T_OBSERVATION_OBS has its own case but is also a leaf. The table that lists
                // OBS_ID together with NI3_ID, T_R_OBSERVATION_NIVEAU3_ON3, hangs under
                // T_NIVEAU3_NI3 instead.
                case Import_canevas_table_names.T_OBSERVATION_OBS:
                    return list;

                // Opens the NI1 → NI2D → NI2V → NI3 chain. At each step the branch returns that
                // level's FLRx link table and the next level, and NI1 also returns T_RAPPORT_RPT.
                case Import_canevas_table_names.T_NIVEAU1_NI1:
                    list.Add(TableName(Import_canevas_table_names.T_R_FAMILLE_LOCAL_RUBRIQUE1_FLR1));
                    list.Add(TableName(Import_canevas_table_names.T_RAPPORT_RPT));
                    list.Add(TableName(Import_canevas_table_names.T_NIVEAU2D_NI2D));
                    return list;
                case Import_canevas_table_names.T_NIVEAU2D_NI2D:
                    list.Add(TableName(Import_canevas_table_names.T_R_FAMILLE_LOCAL_RUBRIQUE2D_FLR2D));
                    list.Add(TableName(Import_canevas_table_names.T_NIVEAU2V_NI2V));
                    return list;
                case Import_canevas_table_names.T_NIVEAU2V_NI2V:
                    list.Add(TableName(Import_canevas_table_names.T_R_FAMILLE_LOCAL_RUBRIQUE2V_FLR2V));
                    list.Add(TableName(Import_canevas_table_names.T_NIVEAU3_NI3));
                    return list;
                case Import_canevas_table_names.T_NIVEAU3_NI3:
                    list.Add(TableName(Import_canevas_table_names.T_R_FAMILLE_LOCAL_RUBRIQUE3_FLR3));
                    list.Add(TableName(Import_canevas_table_names.T_R_OBSERVATION_NIVEAU3_ON3));
                    list.Add(TableName(Import_canevas_table_names.T_PROPRIETE_LOCAL_PRL));
                    return list;

                // This is the only root child whose branch leads into the NIVEAU chain, so every
                // table under NI1 is reached only through the localisation table.
                case Import_canevas_table_names.T_LOCALISATION_LOC:
                    list.Add(TableName(Import_canevas_table_names.T_NIVEAU1_NI1));
                    return list;

                // The letter table is reached only through the address table, and its column list
                // includes ADR_ID.
                case Import_canevas_table_names.T_ADRESSE_ADR:
                    list.Add(TableName(Import_canevas_table_names.T_LETTRE_LTR));
                    return list;

                // Returns the zone table's two link tables. ZNL lists LOC_ID and ZNO lists ON3_ID
                // next to MSZN_ID, so their rows relate to the localisation and observation
                // branches.
                case Import_canevas_table_names.T_MS_ZONE_MSZN:
                    list.Add(TableName(Import_canevas_table_names.T_R_ZONE_LOCALISATION_ZNL));
                    list.Add(TableName(Import_canevas_table_names.T_R_ZONE_OBSERVATION_ZNO));
                    return list;

                // Here an enum value without a case throws, whereas the string overload returns an
                // empty list and TableColumnNames returns one too. A new member of
                // Import_canevas_table_names therefore needs a case here, or every call with it
                // throws.
                default: throw new System.Exception("ChildTableNames(). Erreur: Nom de table inconnu !");
            }
        }
        /// <summary>
        /// Obtenir la liste des colonnes des tables sous forme des chaines de caractère (a partir du "table_name")
        /// Dans le cas d'une erreur, retourner une liste vide; 
        /// </summary>
        /// <param name="table_name"></param>
        /// <returns></returns>
        public static List<string> TableColumnNames(string table_name)
        {
            // Mirrors the string overload of ChildTableNames: a null, empty or unknown name gives
            // an empty list rather than an exception.
            List<string> list = new List<string>(); // Pour ne pas retourné nulle en cas d'erreur ! 
            if (string.IsNullOrEmpty(table_name))
                return list;
            // Uses the same exact-case name check. For example, 'T_ADRESSE_ADR' passes and yields
            // thirteen columns, while 'T_Adresse_ADR' yields none.
            if (!Enum.IsDefined(typeof(Import_canevas_table_names), table_name))
                return list;

            // Convert to Enum
            Import_canevas_table_names table_enum_value = (Import_canevas_table_names)(Enum.Parse(typeof(Import_canevas_table_names), table_name));

            // List of valid table for Export/Import
            return TableColumnNames(table_enum_value);
        }

        /// <summary>
        /// Obtenir la liste des colonnes des tables sous forme des chaines de caractère (a partir du "table_enum_value")
        /// </summary>
        /// <param name="table_enum_value"></param>
        /// <returns></returns>
        public static List<string> TableColumnNames(Import_canevas_table_names table_enum_value)
        {
            // Column names are appended in the listed order, and callers get them back in that
            // order. The switch has no default branch, so an enum value without a case leaves the
            // list empty and the method never throws for it.
            List<string> list = new List<string>(); // Pour ne pas retourné nulle en cas d'erreur ! 

            switch (table_enum_value)
            {
                // The zone table has ten columns. Its two Key columns follow the NV / CAUSE_NV
                // pattern also used by LOC and the NIVEAU tables, and MSZN_OLD_ID sits next to
                // MSZN_PARENT_ID.
                case Import_canevas_table_names.T_MS_ZONE_MSZN:
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));
                    list.Add(FieldName(Import_rg_field_names.MSZN_LIBELLE));
                    list.Add(FieldName(Import_rg_field_names.MSZN_ORDRE));
                    list.Add(FieldName(Import_rg_field_names.MSTZ_ID));
                    list.Add(FieldName(Import_rg_field_names.MSZN_NV));            // Key
                    list.Add(FieldName(Import_rg_field_names.MSZN_CAUSE_NV));      // Key
                    list.Add(FieldName(Import_rg_field_names.MSZN_PARENT_ID));
                    list.Add(FieldName(Import_rg_field_names.MSZN_OLD_ID));        // Ajouter pour Master_import
                    list.Add(FieldName(Import_rg_field_names.MSZN_NIVEAU));
                    list.Add(FieldName(Import_rg_field_names.MSZN_TYPE_ZC));   // Zones C P
                    break;
                // A link row with MSZN_ID and LOC_ID plus CANEVAS_ID; unlike ZNO, it lists no
                // OLD_ID column.
                case Import_canevas_table_names.T_R_ZONE_LOCALISATION_ZNL:
                    list.Add(FieldName(Import_rg_field_names.MSZN_ID));
                    list.Add(FieldName(Import_rg_field_names.LOC_ID));
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));
                    break;
                // Besides the MSZN_ID / ON3_ID pair, this table lists ON3_OLD_ID, the same name
                // SqlSelectString uses as an alias when the destination name ends in ON3.
                case Import_canevas_table_names.T_R_ZONE_OBSERVATION_ZNO:
                    list.Add(FieldName(Import_rg_field_names.MSZN_ID));
                    list.Add(FieldName(Import_rg_field_names.ON3_ID));
                    list.Add(FieldName(Import_rg_field_names.ON3_OLD_ID));
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));
                    break;
                // Level1
                case Import_canevas_table_names.T_ADRESSE_ADR:
                    // ADR, LTR and LOC list CANEVAS_ID first, but FLL, DJS and RLL put it later.
                    // Code that depends on column positions must not assume CANEVAS_ID is column
                    // 0.
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));
                    list.Add(FieldName(Import_rg_field_names.ADT_ID));
                    list.Add(FieldName(Import_rg_field_names.ADR_CONTACT));
                    list.Add(FieldName(Import_rg_field_names.ADR_NOM));
                    list.Add(FieldName(Import_rg_field_names.ADR_ADRESSE1));
                    list.Add(FieldName(Import_rg_field_names.ADR_ADRESSE2));
                    list.Add(FieldName(Import_rg_field_names.ADR_ADRESSE3));
                    list.Add(FieldName(Import_rg_field_names.ADR_ADRESSE4));
                    list.Add(FieldName(Import_rg_field_names.ADR_VILLE));
                    list.Add(FieldName(Import_rg_field_names.ADR_CP));
                    list.Add(FieldName(Import_rg_field_names.ADR_EMAIL));
                    list.Add(FieldName(Import_rg_field_names.ADR_FAX));
                    list.Add(FieldName(Import_rg_field_names.ADR_TELEPHONE));
                    break;

                // The letter table has thirteen columns, including ADR_ID. Its parent in
                // ChildTableNames is T_ADRESSE_ADR.
                case Import_canevas_table_names.T_LETTRE_LTR:
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));
                    list.Add(FieldName(Import_rg_field_names.LTR_PIECE_JOINTE));
                    list.Add(FieldName(Import_rg_field_names.LTR_COPIES));
                    list.Add(FieldName(Import_rg_field_names.LTR_CHRONO_ID));
                    list.Add(FieldName(Import_rg_field_names.LTR_NUMERO_RAPPORT));
                    list.Add(FieldName(Import_rg_field_names.LTR_SIGNATAIRE));
                    list.Add(FieldName(Import_rg_field_names.LTR_FONCTION));
                    list.Add(FieldName(Import_rg_field_names.LTR_DESTINATAIRE));
                    list.Add(FieldName(Import_rg_field_names.ADR_ID));
                    list.Add(FieldName(Import_rg_field_names.LTR_TEXTE_A));
                    list.Add(FieldName(Import_rg_field_names.LTR_TEXTE_B));
                    list.Add(FieldName(Import_rg_field_names.LTR_TEXTE_BAS_PAGEA));
                    list.Add(FieldName(Import_rg_field_names.LTR_TEXTE_BAS_PAGEB));
                    break;

                // LOC_ID is not in this list. For a destination name ending in _LOC,
                // SqlSelectString appends item.LOC_ID under the alias LOC_OLD_ID.
                case Import_canevas_table_names.T_LOCALISATION_LOC:
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));

                    list.Add(FieldName(Import_rg_field_names.LOC_LIBELLE));
                    list.Add(FieldName(Import_rg_field_names.LOC_NIVEAU));
                    list.Add(FieldName(Import_rg_field_names.LOC_ORDRE));
                    list.Add(FieldName(Import_rg_field_names.LOC_NV));              // Key
                    list.Add(FieldName(Import_rg_field_names.LOC_PARENT_ID));
                    list.Add(FieldName(Import_rg_field_names.LOC_OLD_ID));
                    list.Add(FieldName(Import_rg_field_names.LOC_CAUSE_NV));        // Key
                    break;

                // Four columns, with FML_ID first. The four FLRx link tables further down list the
                // same FML_ID column name.
                case Import_canevas_table_names.T_FAMILLE_LOCAL_FLL:
                    list.Add(FieldName(Import_rg_field_names.FML_ID));
                    list.Add(FieldName(Import_rg_field_names.FML_LIBELLE));
                    list.Add(FieldName(Import_rg_field_names.RBQ_ID));
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));
                    break;

                case Import_canevas_table_names.T_DOCUMENTS_JOINTS_DJS:
                    list.Add(FieldName(Import_rg_field_names.DJS_NOM));
                    list.Add(FieldName(Import_rg_field_names.DJS_TAILLE));
                    list.Add(FieldName(Import_rg_field_names.DJS_ORDRE));
                    list.Add(FieldName(Import_rg_field_names.DJS_CONTENU));
                    list.Add(FieldName(Import_rg_field_names.DJS_FLAG_JOINT_RAPPORT));
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));
                    break;

                // RLL_ID, marked Key, is listed first. It is followed by three parent columns
                // whose suffixes 1, 2D and 2V match the NIVEAU table suffixes.
                case Import_canevas_table_names.T_RUBRIQUE_LOCAL_RLL:
                    list.Add(FieldName(Import_rg_field_names.RLL_ID));              // Key
                    list.Add(FieldName(Import_rg_field_names.RLL_PARENT1_ID));
                    list.Add(FieldName(Import_rg_field_names.RLL_PARENT2D_ID));
                    list.Add(FieldName(Import_rg_field_names.RLL_PARENT2V_ID));
                    list.Add(FieldName(Import_rg_field_names.RLL_LIBELLE));
                    list.Add(FieldName(Import_rg_field_names.RLL_NIVEAU));
                    list.Add(FieldName(Import_rg_field_names.RLL_TYPE));
                    list.Add(FieldName(Import_rg_field_names.RLL_ORDRE));
                    list.Add(FieldName(Import_rg_field_names.RLL_OBLIGATOIRE));
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));
                    list.Add(FieldName(Import_rg_field_names.RLL_DATE_MAJ));
                    break;
                    

                // Level 2 - A PARTIR DE CETTE LIGNE !!! //

                // OLD_ID Sert pour des tables intermédiaires pour récupérer des enregistrement non copiés.
                case Import_canevas_table_names.T_NIVEAU1_NI1:
                    // Each NIVEAU table starts with CANEVAS_ID, then its parent id (LOC_ID here)
                    // and its own NV / CAUSE_NV key pair. NI1 also carries the lock columns and
                    // NI1_OLD_ID.
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));

                    list.Add(FieldName(Import_rg_field_names.LOC_ID));
                    list.Add(FieldName(Import_rg_field_names.NI1_NV));              // Key
                    list.Add(FieldName(Import_rg_field_names.NI1_CAUSE_NV));        // Key

                    // Verrou
                    list.Add(FieldName(Import_rg_field_names.NI1_VERROU));
                    list.Add(FieldName(Import_rg_field_names.NI1_VERROU_DATE));
                    list.Add(FieldName(Import_rg_field_names.NI1_VERROU_NO_ORDRE));

                    list.Add(FieldName(Import_rg_field_names.RBQ_ID));

                    list.Add(FieldName(Import_rg_field_names.NI1_UTILISE));
                    list.Add(FieldName(Import_rg_field_names.NI1_VERROU_NOM));

                    list.Add(FieldName(Import_rg_field_names.MSS_ID));
                    list.Add(FieldName(Import_rg_field_names.NI1_ORDRE_SAISI));
                    list.Add(FieldName(Import_rg_field_names.NI1_OLD_ID));

                    list.Add(FieldName(Import_rg_field_names.NI1_IDENTIFIANT));
                    list.Add(FieldName(Import_rg_field_names.NI1_DATE_REF));
                    list.Add(FieldName(Import_rg_field_names.NI1_SYNCHRO));
                    break;

                // The Key markers widen level by level. NI2D adds NI1_ID, NI2V adds NI1_ID and
                // NI2D_ID, and NI3 adds NI2D_ID and NI2V_ID, each on top of that level's own NV /
                // CAUSE_NV pair.
                case Import_canevas_table_names.T_NIVEAU2D_NI2D:
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));

                    list.Add(FieldName(Import_rg_field_names.NI1_ID));           // Key (en-ding par hiérarchie)
                    list.Add(FieldName(Import_rg_field_names.NI2D_NV));          // Key
                    list.Add(FieldName(Import_rg_field_names.NI2D_CAUSE_NV));    // Key

                    list.Add(FieldName(Import_rg_field_names.RBQ_ID));

                    list.Add(FieldName(Import_rg_field_names.MSS_ID));
                    list.Add(FieldName(Import_rg_field_names.NI2D_ORDRE_SAISI));
                    list.Add(FieldName(Import_rg_field_names.NI2D_OLD_ID));

                    list.Add(FieldName(Import_rg_field_names.NI2D_IDENTIFIANT));
                    break;

                // Ten columns. Unlike NI1 and NI2D this level has no ORDRE_SAISI or IDENTIFIANT
                // column, and it shares the RESULTAT and SO columns with NI3.
                case Import_canevas_table_names.T_NIVEAU2V_NI2V:
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));

                    list.Add(FieldName(Import_rg_field_names.NI1_ID));           // Key
                    list.Add(FieldName(Import_rg_field_names.NI2D_ID));          // Key
                    list.Add(FieldName(Import_rg_field_names.NI2V_NV));          // Key
                    list.Add(FieldName(Import_rg_field_names.NI2V_CAUSE_NV));    // Key

                    list.Add(FieldName(Import_rg_field_names.NI2V_RESULTAT));

                    list.Add(FieldName(Import_rg_field_names.RBQ_ID));

                    list.Add(FieldName(Import_rg_field_names.MSS_ID));
                    list.Add(FieldName(Import_rg_field_names.NI2V_OLD_ID));

                    list.Add(FieldName(Import_rg_field_names.NI2V_SO));
                    break;

                // Twelve columns. NI1_ID is not listed, so this level's Key columns go upward only
                // through NI2D_ID and NI2V_ID.
                case Import_canevas_table_names.T_NIVEAU3_NI3:
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));

                    list.Add(FieldName(Import_rg_field_names.NI2D_ID));          // Key
                    list.Add(FieldName(Import_rg_field_names.NI2V_ID));          // Key
                    list.Add(FieldName(Import_rg_field_names.NI3_NV));          // Key
                    list.Add(FieldName(Import_rg_field_names.NI3_CAUSE_NV));    // Key

                    list.Add(FieldName(Import_rg_field_names.NI3_RESULTAT));

                    list.Add(FieldName(Import_rg_field_names.RBQ_ID));

                    list.Add(FieldName(Import_rg_field_names.MSS_ID));
                    list.Add(FieldName(Import_rg_field_names.NI3_OLD_ID));
                    list.Add(FieldName(Import_rg_field_names.NI3_VALEUR));      // Utilisé par la couche impression.

                    list.Add(FieldName(Import_rg_field_names.NI3_TYPE));
                    list.Add(FieldName(Import_rg_field_names.NI3_SO));
                    break;

                // Thirteen columns. Ids appear next to their labels in pairs: THM_ID with
                // THM_LIBELLE, and CRT_ID_DEFAUT with CRT_LIBELLE_DEFAUT.
                case Import_canevas_table_names.T_OBSERVATION_OBS:
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));

                    list.Add(FieldName(Import_rg_field_names.OBS_PRECONISATION_DEFAUT));
                    list.Add(FieldName(Import_rg_field_names.OBS_LIBELLE));
                    list.Add(FieldName(Import_rg_field_names.OBS_SOLUTION));
                    list.Add(FieldName(Import_rg_field_names.OBS_ORDRE));

                    list.Add(FieldName(Import_rg_field_names.THM_ID));
                    list.Add(FieldName(Import_rg_field_names.THM_LIBELLE));

                    list.Add(FieldName(Import_rg_field_names.CSO_ID));

                    list.Add(FieldName(Import_rg_field_names.OBS_OLD_ID));

                    list.Add(FieldName(Import_rg_field_names.RBQ_ID));
                    list.Add(FieldName(Import_rg_field_names.CRT_ID_DEFAUT));
                    list.Add(FieldName(Import_rg_field_names.CRT_LIBELLE_DEFAUT));

                    list.Add(FieldName(Import_rg_field_names.NIV_ID_EQUIP_REPRISE));
                    break;

                // Only three columns: CANEVAS_ID, PHT_PHOTO and PHT_OLD_ID. The table's own PHT_ID
                // enters the select only as the alias that SqlSelectString adds for names ending
                // in PHT.
                case Import_canevas_table_names.T_PHOTO_PHT:
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));

                    list.Add(FieldName(Import_rg_field_names.PHT_PHOTO));
                    list.Add(FieldName(Import_rg_field_names.PHT_OLD_ID));
                    break;

                // Lists both NI1_ID and NI3_ID, although ChildTableNames places this table only
                // under T_NIVEAU3_NI3.
                case Import_canevas_table_names.T_PROPRIETE_LOCAL_PRL:
                    list.Add(FieldName(Import_rg_field_names.NI1_ID));
                    list.Add(FieldName(Import_rg_field_names.NI3_ID));

                    list.Add(FieldName(Import_rg_field_names.PRL_VALEUR));
                    list.Add(FieldName(Import_rg_field_names.PRL_TYPE));
                    list.Add(FieldName(Import_rg_field_names.PRL_VALEUR_CHOISI));
                    list.Add(FieldName(Import_rg_field_names.PRL_LIBELLE));
                    list.Add(FieldName(Import_rg_field_names.PPT_ID));

                    list.Add(FieldName(Import_rg_field_names.PRL_NOMENCLATURE));

                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));
                    break;

                // Sixteen columns. OBS_ID, NI3_ID and PHT_ID appear together in one row, and
                // ON3_OLD_ID comes last.
                case Import_canevas_table_names.T_R_OBSERVATION_NIVEAU3_ON3:
                    list.Add(FieldName(Import_rg_field_names.OBS_ID));
                    list.Add(FieldName(Import_rg_field_names.NI3_ID));
                    list.Add(FieldName(Import_rg_field_names.CRT_ID));
                    list.Add(FieldName(Import_rg_field_names.CRT_LIBELLE));
                    list.Add(FieldName(Import_rg_field_names.ON3_PRECISION));
                    list.Add(FieldName(Import_rg_field_names.PHT_ID));
                    list.Add(FieldName(Import_rg_field_names.ON3_PRECONISATION));
                    list.Add(FieldName(Import_rg_field_names.ON3_DATE));
                    list.Add(FieldName(Import_rg_field_names.OBS_ETAT));
                    list.Add(FieldName(Import_rg_field_names.ON3_ORDRE));

                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));

                    list.Add(FieldName(Import_rg_field_names.ON3_PIECES));
                    list.Add(FieldName(Import_rg_field_names.ON3_MAIN_OEUVRE));
                    list.Add(FieldName(Import_rg_field_names.ON3_DELAI));
                    list.Add(FieldName(Import_rg_field_names.ON3_COEFFICIENT));
                    list.Add(FieldName(Import_rg_field_names.ON3_OLD_ID));
                    break;

                // Fourteen columns. NI1_ID matches where this table sits in ChildTableNames, under
                // T_NIVEAU1_NI1.
                case Import_canevas_table_names.T_RAPPORT_RPT:
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));

                    // Ne vient plus de la table RG mais de la table NIVEAU1
                    list.Add(FieldName(Import_rg_field_names.NI1_ID));

                    list.Add(FieldName(Import_rg_field_names.RPT_CHRONO_ID));
                    list.Add(FieldName(Import_rg_field_names.RPT_RAPPORT_ID));
                    list.Add(FieldName(Import_rg_field_names.RPT_DATE));
                    list.Add(FieldName(Import_rg_field_names.RPT_RAPPORT_REMPL));
                    list.Add(FieldName(Import_rg_field_names.RPT_CHRONO_REMPL));
                    list.Add(FieldName(Import_rg_field_names.RPT_CHRONO_DERNIER));
                    list.Add(FieldName(Import_rg_field_names.RPT_RAPPORT_DERNIER));
                    
                    list.Add(FieldName(Import_rg_field_names.RPT_ETAT_CHRONO));

                    list.Add(FieldName(Import_rg_field_names.RPT_EDITIQUE));
                    list.Add(FieldName(Import_rg_field_names.RPT_BPE_AUTOMATIQUE));
                    list.Add(FieldName(Import_rg_field_names.RPT_SYNCHRO_ID));
                    list.Add(FieldName(Import_rg_field_names.RPT_DATE_QUALIF));
                    break;

                // The four FLRx link tables share one shape, in this order: FML_ID, the id of
                // their NIVEAU level, that level's APPARTIENT column, then CANEVAS_ID.
                case Import_canevas_table_names.T_R_FAMILLE_LOCAL_RUBRIQUE1_FLR1:
                    list.Add(FieldName(Import_rg_field_names.FML_ID));
                    list.Add(FieldName(Import_rg_field_names.NI1_ID));
                    list.Add(FieldName(Import_rg_field_names.FLR1_APPARTIENT));
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));
                    break;

                case Import_canevas_table_names.T_R_FAMILLE_LOCAL_RUBRIQUE2D_FLR2D:
                    list.Add(FieldName(Import_rg_field_names.FML_ID));
                    list.Add(FieldName(Import_rg_field_names.NI2D_ID));
                    list.Add(FieldName(Import_rg_field_names.FLR2D_APPARTIENT));
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));
                    break;

                case Import_canevas_table_names.T_R_FAMILLE_LOCAL_RUBRIQUE2V_FLR2V:
                    list.Add(FieldName(Import_rg_field_names.FML_ID));
                    list.Add(FieldName(Import_rg_field_names.NI2V_ID));
                    list.Add(FieldName(Import_rg_field_names.FLR2V_APPARTIENT));
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));
                    break;

                case Import_canevas_table_names.T_R_FAMILLE_LOCAL_RUBRIQUE3_FLR3:
                    list.Add(FieldName(Import_rg_field_names.FML_ID));
                    list.Add(FieldName(Import_rg_field_names.NI3_ID));
                    list.Add(FieldName(Import_rg_field_names.FLR3_APPARTIENT));
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));
                    break;

                // The root table has by far the longest list and is the only one that holds
                // CANEVAS_REF. Columns marked obsol are still listed, and deleting their enum
                // members would stop this switch from compiling until the matching lines are
                // removed too.
                case Import_canevas_table_names.T_RENSEIGNEMENTS_GENERAUX_RGE:
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_ID));
                    list.Add(FieldName(Import_rg_field_names.CANEVAS_REF));

                    list.Add(FieldName(Import_rg_field_names.RGE_UNITE_ID));

                    list.Add(FieldName(Import_rg_field_names.RGE_DOSSIER));

                    list.Add(FieldName(Import_rg_field_names.RGE_INTERVENTION));
                    list.Add(FieldName(Import_rg_field_names.RGE_AFFAIRE));
                    list.Add(FieldName(Import_rg_field_names.RGE_REF_SITE));
                    list.Add(FieldName(Import_rg_field_names.RGE_NOMENCLATURE_ID));
                    list.Add(FieldName(Import_rg_field_names.RGE_DATE_DEBUT_VERIF));

                    list.Add(FieldName(Import_rg_field_names.RGE_DATE_FIN_VERIF));
                    list.Add(FieldName(Import_rg_field_names.RGE_DATE_DEBUT_PREMIERE));
                    list.Add(FieldName(Import_rg_field_names.RGE_DATE_FIN_PREMIERE));
                    list.Add(FieldName(Import_rg_field_names.RGE_DATE_DEBUT_PRECEDENTE));
                    list.Add(FieldName(Import_rg_field_names.RGE_DATE_FIN_PRECEDENTE));
                    // Les numéros de chrono de la table T_RENSEIGNEMENTS_GENERAUX_RGE vont dans la table T_RAPPORT_RPT:)
                    
                    list.Add(FieldName(Import_rg_field_names.RGE_NUM_VERIF));
                    list.Add(FieldName(Import_rg_field_names.RGE_NOM_VERIF));
                    list.Add(FieldName(Import_rg_field_names.RGE_FLAG_ACC));
                    list.Add(FieldName(Import_rg_field_names.RGE_NOM_ACC));
                    list.Add(FieldName(Import_rg_field_names.RGE_COMMENTAIRE));
                    // Les champs CCO sont dans la table RAPPORT.
                    list.Add(FieldName(Import_rg_field_names.RGE_TYPE_PUBLICATION));
                    list.Add(FieldName(Import_rg_field_names.RGE_DESTINATAIRE_RAPPORT));
                    list.Add(FieldName(Import_rg_field_names.RGE_FLAG_VERROU));
                    list.Add(FieldName(Import_rg_field_names.RGE_VERROU_NOM));
                    list.Add(FieldName(Import_rg_field_names.RGE_VERROU_DATE));
                    list.Add(FieldName(Import_rg_field_names.RGE_VERROU_NUM_ORDRE));
                    list.Add(FieldName(Import_rg_field_names.RGE_FLAG_EXTRAIT));

                    list.Add(FieldName(Import_rg_field_names.RGE_FLAG_COPIE_CLIENT));
                    list.Add(FieldName(Import_rg_field_names.RGE_FLAG_COPIE_ETAB));
                    list.Add(FieldName(Import_rg_field_names.RGE_FLAG_COPIE_AUTRE));
                    list.Add(FieldName(Import_rg_field_names.RGE_FLAG_CR_MISSION));
                    list.Add(FieldName(Import_rg_field_names.RGE_COMMENTAIRE_VERIF));
                    // Pour la compatibilité avec la couche des dataset de DORDEVIO reporting
                    list.Add(FieldName(Import_rg_field_names.RGE_DESCRIPTIF));
                    list.Add(FieldName(Import_rg_field_names.RGE_TYPE));
                    list.Add(FieldName(Import_rg_field_names.RGE_CATEGORIE_1_4));
                    list.Add(FieldName(Import_rg_field_names.RGE_J));
                    list.Add(FieldName(Import_rg_field_names.RGE_L));
                    list.Add(FieldName(Import_rg_field_names.RGE_M));
                    list.Add(FieldName(Import_rg_field_names.RGE_N));
                    list.Add(FieldName(Import_rg_field_names.RGE_O));
                    list.Add(FieldName(Import_rg_field_names.RGE_P));
                    list.Add(FieldName(Import_rg_field_names.RGE_R));
                    list.Add(FieldName(Import_rg_field_names.RGE_S));
                    list.Add(FieldName(Import_rg_field_names.RGE_T));
                    list.Add(FieldName(Import_rg_field_names.RGE_U));
                    list.Add(FieldName(Import_rg_field_names.RGE_V));
                    list.Add(FieldName(Import_rg_field_names.RGE_W));
                    list.Add(FieldName(Import_rg_field_names.RGE_X));
                    list.Add(FieldName(Import_rg_field_names.RGE_Y));
                    list.Add(FieldName(Import_rg_field_names.RGE_GA));
                    list.Add(FieldName(Import_rg_field_names.RGE_OA));
                    list.Add(FieldName(Import_rg_field_names.RGE_SG));
                    list.Add(FieldName(Import_rg_field_names.RGE_PA));
                    list.Add(FieldName(Import_rg_field_names.RGE_EF));
                    list.Add(FieldName(Import_rg_field_names.RGE_REF));
                    list.Add(FieldName(Import_rg_field_names.RGE_CTS));
                    list.Add(FieldName(Import_rg_field_names.RGE_PS));
                    list.Add(FieldName(Import_rg_field_names.RGE_ERP_5));
                    list.Add(FieldName(Import_rg_field_names.RGE_IGH_ANNEE));
                    list.Add(FieldName(Import_rg_field_names.RGE_IGH_TYPE));
                    list.Add(FieldName(Import_rg_field_names.RGE_ORIGINE_AUTRE));
                    list.Add(FieldName(Import_rg_field_names.RGE_FLAG_EGLOBAL));
                    list.Add(FieldName(Import_rg_field_names.RGE_EGLOBAL_PERS));
                    list.Add(FieldName(Import_rg_field_names.RGE_FLAG_EPUBLIC));
                    list.Add(FieldName(Import_rg_field_names.RGE_EPUBLIC_PERS));
                    list.Add(FieldName(Import_rg_field_names.RGE_ORIG_VERIF_EFF));
                    list.Add(FieldName(Import_rg_field_names.MSS_ID));
                    list.Add(FieldName(Import_rg_field_names.RGE_NOM_CR));
                    list.Add(FieldName(Import_rg_field_names.RGE_ORIG_CLASS));
                    list.Add(FieldName(Import_rg_field_names.RGE_DATE_ETABLISSEMENT));
                    // Here the bare OLD_ID column is used rather than an RGE_ prefixed one.
                    // SqlSelectString adds no alias for a destination ending in RGE, because RGE
                    // is not among its suffixes.
                    list.Add(FieldName(Import_rg_field_names.OLD_ID));
                    list.Add(FieldName(Import_rg_field_names.PHT_ID));
                    list.Add(FieldName(Import_rg_field_names.RGE_FLAG_VERROU_CONFIRME));
                    list.Add(FieldName(Import_rg_field_names.RGE_FLAG_CPT_RENDU_PROVISOIRE));
                    list.Add(FieldName(Import_rg_field_names.RGE_NOM_CPT_RENDU_PROVISOIRE));

                    list.Add(FieldName(Import_rg_field_names.RGE_EXTRAIT_NOM));

                    list.Add(FieldName(Import_rg_field_names.RGE_ETAT));
                    list.Add(FieldName(Import_rg_field_names.RGE_TYPE_ERP5));

                    list.Add(FieldName(Import_rg_field_names.RGE_ERP_INTEGRE));        // Intégration rapide des erp5
                    list.Add(FieldName(Import_rg_field_names.RGE_TIGH1));
                    list.Add(FieldName(Import_rg_field_names.RGE_TIGH2));
                    list.Add(FieldName(Import_rg_field_names.RGE_TIGH3));
                    list.Add(FieldName(Import_rg_field_names.RGE_TIGH4));
                    list.Add(FieldName(Import_rg_field_names.RGE_TIGH5));
                    list.Add(FieldName(Import_rg_field_names.RGE_TIGH6));
                    list.Add(FieldName(Import_rg_field_names.RGE_TIGH7));
                    list.Add(FieldName(Import_rg_field_names.RGE_TIGH8));
                    list.Add(FieldName(Import_rg_field_names.RGE_TIGH9));

                    list.Add(FieldName(Import_rg_field_names.RGE_COMM_GENERAL));
                    list.Add(FieldName(Import_rg_field_names.RGE_COMM_COMMUN));
                    list.Add(FieldName(Import_rg_field_names.RGE_REG_SECURITE_PRESENT));
                    list.Add(FieldName(Import_rg_field_names.RGE_REG_SECURITE_MAJ));

                    // Champs etab
                    list.Add(FieldName(Import_rg_field_names.RGE_SUIV_INTER));        // obsol
                    list.Add(FieldName(Import_rg_field_names.RGE_SUIV_DATE_DEB));     // obsol
                    list.Add(FieldName(Import_rg_field_names.RGE_SUIV_DATE_FIN));   // obsol
                    list.Add(FieldName(Import_rg_field_names.RGE_SUIV_NOORDRE));      // obsol
                    list.Add(FieldName(Import_rg_field_names.RGE_SUIV_VERIFICATEUR));   // obsol

                    list.Add(FieldName(Import_rg_field_names.RGE_OUVERT));           // obsol
                    list.Add(FieldName(Import_rg_field_names.RGE_SYNCHRONISATION));
                    list.Add(FieldName(Import_rg_field_names.RGE_INTERVENTION_OK));   // obsol
                    list.Add(FieldName(Import_rg_field_names.RGE_NOUVELLE_VISITE));   // obsol
                    list.Add(FieldName(Import_rg_field_names.RGE_BPE_AUTOMATIQUE));
                    list.Add(FieldName(Import_rg_field_names.RGE_DERNIER_SYNCHRO_ID));        // Nom + Date + Minutage

                    // Un BLOC_NOTE par RG , plus simple à gérer , pas de table de jointure car simple texte :)
                    list.Add(FieldName(Import_rg_field_names.RGE_BLOC_NOTE));
                    break;
            }
            // Every case reaches this return through break, and an unmatched value reaches it with
            // the list still empty.
            return list;
        }
    }

    // ====================================================================================
    // ImportDataItem
    // ====================================================================================
    public class ImportDataItem
    {
        #region - Fields -

        // Data Members
        public string m_canevasId = string.Empty;
        public string m_userName = string.Empty;

        /// <summary>
        /// Set through the constructor or the Parent property. NestLevel walks this chain, and the
        /// item whose parent is null counts as the root.
        /// </summary>
        protected ImportDataItem m_parent;   // Parent item

        // Table/view/sql expression to copy from remote server
        protected string m_destination_table_name = "";   // local temporaire table name

        // Table/view/sql expression to copy from remote server
        protected string m_src_table_expression = "";   // Table/view/sql expression to copy from remote server

        // Field names - For SQL "SELECT".
        protected string m_field_names = "*";       // - For SQL "SELECT". We don't wunt to Import/Export any "IDENTITY" column 

        // Filter condition. Optional - For SQL "WHERE" filter.
        protected string m_filter_condition = "";

        /// All child items
        protected ImportDataItemList m_children = new ImportDataItemList();

        // Status message
        protected ImportDataItemStatus m_status = new ImportDataItemStatus();

        /// <summary>
        /// Internal, so code in the same assembly can write it as well as the private RowsCopied
        /// setter. BulkCopy sets it to zero at start and to the copied table's row count on
        /// success.
        /// </summary>
        internal long m_n_copied_rows = 0;
        protected long m_n_total_rows = 0;

        public string dordevioName;

        /// <summary>
        /// Pouvoir importer un ensemble de fonctions qu'on avait pas importé lors de la chargement de références avec l'outil qui en crée.
        /// Avec cet option on oueuvre que le pool de la génération pour les fonction mise à jour true manuellement
        /// </summary>
        public bool? ActionManuelle = null;

        #endregion

        #region - Constructor(s) -

        /// <summary>
        /// Default constructor
        /// </summary>
        public ImportDataItem()
        {
        }

        /// <summary>
        /// Constructor to assign class members
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="destination_table"></param>
        /// <param name="src_table_expression"></param>
        /// <param name="field_names"></param>
        /// <param name="filter_condition"></param>
        public ImportDataItem(ImportDataItem parent, string destination_table, string src_table_expression, string field_names, string filter_condition)
        {
            // The parent is stored directly, but the other values go through their setters.
            // DestinationTableName also copies the name into the status object, and FieldNames
            // turns null or empty into '*'.
            m_parent = parent;
            this.DestinationTableName = destination_table;
            this.SourceTableExpression = src_table_expression;
            this.FieldNames = field_names;           // Guaranied never null
            this.SqlFilterCondition = filter_condition; // Optional.
        }

        #endregion

        #region - Properties -

        /// <summary>
        /// Le parent
        /// </summary>
        public ImportDataItem Parent
        {
            get { return m_parent; }
            set { m_parent = value; }
        }

        /// <summary>
        /// Le niveau d'import. 0 Si aucune parent. Sinon récursif
        /// </summary>
        public int NestLevel
        {
            // Counts parent links recursively: an item with no parent is 0, its child is 1 and a
            // grandchild is 2 (1 + 1 + 0).
            get
            {
                if (m_parent == null)
                    return 0;
                else
                    return 1 + m_parent.NestLevel;
            }
        }

        /// <summary>
        /// Le nombre de lignes déjà copiés
        /// </summary>
        public long RowsCopied
        {
            // Readable by anyone, while writes come either from this class or through the internal
            // field m_n_copied_rows.
            get { return m_n_copied_rows; }
            private set { m_n_copied_rows = value; }
        }

        /// <summary>
        /// Le nombre de lignes a copier au total
        /// </summary>
        public long RowsTotal
        {
            get { return m_n_total_rows; }
            private set { m_n_total_rows = value; }
        }

        /// <summary>
        /// Le status d'execution d'import de ces éleménts
        /// </summary>
        public ImportDataItemStatus Status
        {
            get { return m_status; }
        }

        /// <summary>
        /// Nom destinations
        /// </summary>
        public string DestinationTableName
        {
            get { return m_destination_table_name; }
            // Setting the name through this property keeps m_status.TableName equal to the
            // destination name. Assigning m_destination_table_name directly would leave the status
            // showing the old name.
            set { m_destination_table_name = value; m_status.TableName = value; }
        }

        /// <summary>
        /// Filtre - Ne pas executer si n'existe pas
        /// </summary>
        public virtual string SqlFilterCondition
        {
            get { return m_filter_condition; }
            set { m_filter_condition = value; }
        }

        /// <summary>
        /// Table pour FROM
        /// </summary>
        public virtual string SourceTableExpression
        {
            get { return m_src_table_expression; }
            set { m_src_table_expression = value; }
        }

        /// <summary>
        /// Colonnes pour select
        /// </summary>
        public string FieldNames
        {
            get { return m_field_names; }
            set
            {
                // A null or empty list becomes '*', so the built statement always has something
                // between SELECT and FROM. For example, FieldNames = '' reads back as '*'.
                if (string.IsNullOrEmpty(value))
                {
                    m_field_names = "*";    // select *
                }
                else
                {
                    m_field_names = value;
                }
            }
        }

        /// <summary>
        /// Obtenir le SQL pour select avec tresh Filter
        /// </summary>
        public virtual string SqlSelectString
        {
            // table_of_id is the last four characters of the destination name with underscores
            // removed: 'T_NIVEAU1_NI1' → '_NI1' → 'NI1', and 'T_MS_ZONE_MSZN' → 'MSZN'. The
            // destination name must be at least four characters long, or Substring throws
            // ArgumentOutOfRangeException.
            get
            {
                // On rajoute un identity qui serve d'identifiant temporaire en plus
                String table_of_id = m_destination_table_name.Substring(m_destination_table_name.Length - 4).Replace("_", "");

                string identifiant = string.Empty;

                // Only these nine suffixes get the extra column, and the comparison is
                // case-sensitive. For example, 'T_RENSEIGNEMENTS_GENERAUX_RGE' gives 'RGE' and no
                // alias.
                if (table_of_id == "NI1" || table_of_id == "NI2D" || table_of_id == "NI2V" ||
                    table_of_id == "NI3" || table_of_id == "LOC" || table_of_id == "OBS" || table_of_id == "PHT" ||
                    table_of_id == "ON3" || table_of_id == "MSZN")
                {
                    // The id is read through the alias item, so the source expression must expose
                    // its table under that name. The column comes back under the *_OLD_ID name,
                    // e.g. ', item.MSZN_ID as MSZN_OLD_ID'.
                    identifiant = ", item." + table_of_id + "_ID as " + table_of_id + "_OLD_ID";
                }

                // Example: destination 'T_NIVEAU1_NI1', fields 'a, b', source 'X item' and filter
                // 'c = 1' give 'SET DATEFORMAT ymd; SELECT a, b, item.NI1_ID as NI1_OLD_ID FROM X
                // item WHERE(c = 1)'.
                String sql = "SET DATEFORMAT ymd; SELECT " + m_field_names + identifiant + " FROM " + m_src_table_expression;
                if (!string.IsNullOrEmpty(m_filter_condition))
                {
                    // The filter is inserted verbatim inside parentheses, so it must already be
                    // valid SQL. An empty or null filter adds no WHERE clause at all.
                    sql += " WHERE(" + m_filter_condition + ")";
                }

                return sql;
            }
        }

        /// <summary>
        /// Liste des enfants (demandes incompatibles...)
        /// </summary>
        public ImportDataItemList Children
        {
            get { return m_children; }
        }

        #endregion

        #region - Methods, helper -

        /// <summary>
        /// *Integrate* Obtenir à tout moment le DataSet sur les quelles on doit faire des importations.
        /// </summary>
        public DorreNor.DorreNorset GetDorreNorset()
        {
            // Each call builds a new settings object and a new wrapper. The dataset inside is
            // whatever SourceDataSet that settings object returns at the time of the call.
            DorreNor.DorreNorSvcSettings obDataSetSettings = new DorreNor.DorreNorSvcSettings();

            DorreNor.DorreNorset obResult = new DorreNor.DorreNorset();
            obResult.Dataset = obDataSetSettings.SourceDataSet;

            return obResult;
        }

        /// <summary>
        /// Obtenir à tout moment le DataSet sur les quelles on doit faire des importations. Ca retourne "DorreNorset.Dataset"
        /// </summary>
        public DataSet GetDataset()
        {
            // Hands back the wrapped DataSet, which is null whenever SourceDataSet is null;
            // BulkCopy checks for that case before copying.
            DorreNorset obDorreNorset = GetDorreNorset();
            if (obDorreNorset == null)
                return null;

            return obDorreNorset.Dataset;
        }

        /// <summary> 
        /// Benutze Enable / Disable Identity Insert 
        /// </summary> 
        /// <param name="enable">Gibt an, ob das Setting aktiviert oder deaktiviert werden soll.</param> 
        protected bool EnableIdentityInsert(bool enable)
        {
            // Builds 'SET IDENTITY_INSERT <destination> ON ' or '... OFF' and runs it on a new
            // connection made from ClientConnectionString. Returns true only when both opening the
            // connection and executing the command succeed.
            DorreNor.DorreNorSvcSettings obDataSetSettings = new DorreNor.DorreNorSvcSettings();

            SqlConnection sql_conn = new SqlConnection(obDataSetSettings.BirectionalConnection.ClientConnectionString);
            // The destination name is concatenated into the command text as is, so it must be a
            // valid SQL Server object name.
            SqlCommand sql_comm = new SqlCommand("SET IDENTITY_INSERT " + this.m_destination_table_name, sql_conn);
            sql_comm.CommandTimeout = DorreNorService.SqlCommandTimeout; // @UnknowSQLError_fix_020812

            // { ON | OFF }     This setting cannot be changed when a Transact-SQL statement is being executed.
            if (enable == true)
                sql_comm.CommandText += " ON ";
            else
                sql_comm.CommandText += " OFF";

            // A failed Open returns false without running the command, and the exception itself is
            // not kept.
            try
            {
                sql_conn.Open();
            }
            catch (Exception)
            {
                return false;
            }

            try
            {
                // Execution errors also return false. The finally block disposes the command and
                // closes the connection whether execution succeeded or failed.
                sql_comm.ExecuteNonQuery();
            }
            catch (Exception )
            {
                return false;
            }
            finally
            {
                sql_comm.Dispose();
                sql_conn.Close();
            }

            return true;
        }

        /// <summary>
        /// Copy Data from Current Dataset to DestinationTableName
        /// </summary>
        public virtual bool BulkCopy()
        {
            // Copies rows from the first table of the dataset into m_destination_table_name and
            // returns true on success. On failure it returns false and records the reason in
            // m_status: a text message when there is no dataset or it has no tables, or the
            // exception when WriteToServer throws.
            LogManager.Debug("ImportDataItem_BulkCopy_Begin");

            m_n_copied_rows = 0;    // Reset Status

            System.Data.DataSet dsDATA_SET = GetDataset();
            var settings = new DorreNor.DorreNorSvcSettings();
            // The message is appended to ApplicationMessage with a leading CRLF, so repeated
            // failures add lines instead of replacing the earlier text.
            if (dsDATA_SET == null || dsDATA_SET.Tables == null || dsDATA_SET.Tables.Count <= 0)
            {
                m_status.Status.ApplicationMessage += "\r\nEchec à obtenir le dataset.";
                return false;
            }

            // SqlCommandTimeout du bulk insert combien que souvent il demande 5 minutes pour insérer tout les ODI SU !
            System.Data.SqlClient.SqlBulkCopy obOneTableCopier = new System.Data.SqlClient.SqlBulkCopy(settings.BirectionalConnection.ClientConnectionString, System.Data.SqlClient.SqlBulkCopyOptions.KeepIdentity | System.Data.SqlClient.SqlBulkCopyOptions.CheckConstraints | System.Data.SqlClient.SqlBulkCopyOptions.KeepNulls);

            // Copier uniquement les colones, que l'on demande
            obOneTableCopier.ColumnMappings.Clear();
            // Each column of Tables[0] is mapped to the destination column with the same name, so
            // every source column must exist in the destination table. The copier was created with
            // KeepIdentity (source identity values are kept), CheckConstraints (constraints are
            // checked during the insert) and KeepNulls (nulls are written instead of column
            // defaults).
            foreach (DataColumn obColumn in dsDATA_SET.Tables[0].Columns)
            {
                obOneTableCopier.ColumnMappings.Add(new System.Data.SqlClient.SqlBulkCopyColumnMapping(obColumn.ColumnName, obColumn.ColumnName));
            }

            // Only Tables[0] is read, and any further tables in the dataset are ignored.
            obOneTableCopier.DestinationTableName = this.m_destination_table_name;
            // The copy reuses the same timeout value as the IDENTITY_INSERT command above.
            obOneTableCopier.BulkCopyTimeout = DorreNorService.SqlCommandTimeout; // @UnknowSQLError_fix_020812
            try
            {
                // Effectuer la copie de ligne complet ! 
                obOneTableCopier.WriteToServer(dsDATA_SET.Tables[0]);
            }
            catch (Exception e)
            {
                // The caught exception replaces any exception already stored in this item's
                // status.
                m_status.Status.ApplicationException = e;
                return false;
            }
            finally
            {
                // Runs on both success and failure, releasing the copier's connection before the
                // row count is recorded.
                obOneTableCopier.Close();
            }

            // The copied count is set only after WriteToServer succeeds. The reset at the start of
            // BulkCopy leaves it at 0 when a copy fails.
            this.m_n_copied_rows = dsDATA_SET.Tables[0].Rows.Count;

            LogManager.Debug("ImportDataItem_BulkCopy_End");

            return true;
        }

        #endregion
    }

    // ====================================================================================
    // ImportDataItemList
    // ====================================================================================
    public class ImportDataItemList : List<ImportDataItem>
    {
        public ImportDataItemList()
        {
        }

        /// <summary>
        /// Obtenir l'item import sur le quelle on si base  
        /// </summary>
        /// <param name="destination_table_name"></param>
        /// <returns></returns>
        public ImportDataItem this[string destination_table_name]
        {
            // Returns the first item whose DestinationTableName equals the key ignoring case, e.g.
            // 't_photo_pht' finds an item added as 'T_PHOTO_PHT'. An empty list, a null or empty
            // key, or no match all give null.
            get
            {
                // Initialisation
                if (this.Count <= 0 || string.IsNullOrEmpty(destination_table_name))
                    return null;

                foreach (ImportDataItem obItem in this)
                {
                    if (string.Compare(obItem.DestinationTableName, destination_table_name, true) == 0)
                        return obItem;
                }
                return null;
            }
        }

        /// <summary>
        /// Combine add with constructor
        /// </summary>
        /// <param name="parent_item"></param>
        /// <param name="destination_name"></param>
        /// <param name="src_table_expression"></param>
        /// <param name="field_names"></param>
        /// <param name="str_filter_condition"></param>
        /// <param name="dordevioName"></param>
        public void AddItem(ImportDataItem parent_item, string destination_name, string src_table_expression, string field_names, string str_filter_condition, string dordevioName)
        {
            // return if no reference string table name
            if (string.IsNullOrEmpty(destination_name))
                return;

            // A null or empty destination is skipped without adding anything. The last argument is
            // assigned to the item's dordevioName field through an initializer after the
            // constructor has run.
            this.Add(new ImportDataItem(parent_item, destination_name, src_table_expression, field_names, str_filter_condition) { dordevioName = dordevioName });
        }

        /// <summary>
        /// Effectuer la copy par le biais de SqlBulkCopy
        /// </summary>
        public bool BulkCopy()
        {
            // foreach by item
            foreach (ImportDataItem obItem in this)
            {
                // Items are copied one by one in list order, and a failed item does not stop the
                // loop. Each outcome stays in that item's Status and RowsCopied.
                obItem.BulkCopy();
            }
            // Returns true whatever each item's BulkCopy returned, so per-table success has to be
            // read from the items themselves.
            return true;
        }
    }

    // ====================================================================================
    // ImportDataItemStatus
    // ====================================================================================
    public class ImportDataItemStatus
    {
        #region Fields

        protected string m_table_name = "";
        /// <summary>
        /// Created together with each status object, so Status never returns null. ImportDataItem
        /// writes ApplicationMessage and ApplicationException into it.
        /// </summary>
        protected ServiceStatus m_status = new ServiceStatus();

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public ImportDataItemStatus()
        {
        }

        /// <summary>
        /// Constructor to assign class members
        /// </summary>
        public ImportDataItemStatus(string table_name)
        {
            this.TableName = table_name;
        }

        #endregion

        #region Properties

        /// <summary>
        /// export ou import
        /// </summary>
        public string TableName
        {
            get { return m_table_name; }
            set { m_table_name = value; }
        }

        /// <summary>
        /// Status of actions
        /// </summary>
        public ServiceStatus Status
        {
            get { return m_status; }
        }

        #endregion
    }
}
