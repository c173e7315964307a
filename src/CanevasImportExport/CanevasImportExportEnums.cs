using System.ComponentModel;

namespace CanevasImportExport
{
    /// <summary>
    /// The explicit numbers allow each name to be used as an index; changing or reusing one shifts
    /// every later table.
    /// </summary>
    public enum Import_canevas_table_names
    {
        T_RENSEIGNEMENTS_GENERAUX_RGE = 0,
        T_PHOTO_PHT = 1,
        T_ADRESSE_ADR = 2,
        T_LOCALISATION_LOC = 3,
        T_MS_ZONE_MSZN = 4,
        T_NIVEAU1_NI1 = 5,
        T_NIVEAU2D_NI2D = 6,
        T_NIVEAU2V_NI2V = 7,
        T_NIVEAU3_NI3 = 8,
        T_LETTRE_LTR = 9,
        T_OBSERVATION_OBS = 10,
        T_RAPPORT_RPT = 11,
        T_PROPRIETE_LOCAL_PRL = 12,
        T_R_FAMILLE_LOCAL_RUBRIQUE1_FLR1 = 13,
        T_R_FAMILLE_LOCAL_RUBRIQUE2D_FLR2D = 14,
        T_R_FAMILLE_LOCAL_RUBRIQUE2V_FLR2V = 15,
        T_R_FAMILLE_LOCAL_RUBRIQUE3_FLR3 = 16,
        T_R_OBSERVATION_NIVEAU3_ON3 = 17,
        T_FAMILLE_LOCAL_FLL = 18,
        T_DOCUMENTS_JOINTS_DJS = 19,
        T_RUBRIQUE_LOCAL_RLL = 20,
        T_R_ZONE_LOCALISATION_ZNL = 21,
        T_R_ZONE_OBSERVATION_ZNO = 22,
    }

    /// <summary>
    /// The RGE_VERROU fields hold the lock name, date and order number set while a report is
    /// locked.
    /// </summary>
    public enum Import_rg_field_names
    {
        CANEVAS_ID = 0,
        CANEVAS_REF = 1,
        LOC_ID = 2,
        NIV_ID = 3,
        RGE_VERROU_NOM = 4,
        RGE_VERROU_DATE = 5,
        RGE_VERROU_NUM_ORDRE = 6,
        RGE_FLAG_EXTRAIT = 7,
    }

    /// <summary>
    /// Starts at 1, not 0, and lists the steps of an export in the order they happen; 5 marks the
    /// end.
    /// </summary>
    public enum Import_statut_traitement
    {
        ENVOI_DEMANDE_SUR_SERVEUR = 1,
        ENVOI_CANEVAS_EN_COURS = 2,
        CANEVAS_RECU_SUR_SERVEUR = 3,
        CANEVAS_ENREGISTRE_EN_BASE_SUR_SERVEUR = 4,
        EXPORT_CANEVAS_TERMINE = 5,
    }

    /// <summary>
    /// The Description text is the display name, while the member name and number identify the
    /// tool.
    /// </summary>
    public enum TDordevio
    {
        [Description("RAPSOMS")]
        MS = 0,
        [Description("ATM Périodique")]
        ATM = 1,
        [Description("DORDEVIO EDT")]
        EDT = 2,
    }
}
