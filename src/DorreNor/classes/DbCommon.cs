/*
 * Names the processing-status codes stored in T_TRAITEMENT_TRT.STT_ID as an enum whose three
 * members take their integer values from CanevasImportExport.Import_statut_traitement, so both
 * enums name the same numbers.
 */
namespace DorreNor.classes
{
    public static class DbCommon
    {
        /// <summary>
        /// Statuts d'un traitement d'export (T_TRAITEMENT_TRT.STT_ID).
        /// </summary>
        public enum SttStatut
        {
            StatutTraitementImportEnCours = (int)CanevasImportExport.Import_statut_traitement.ENVOI_CANEVAS_EN_COURS,
            StatutTraitementImportTermine = (int)CanevasImportExport.Import_statut_traitement.CANEVAS_RECU_SUR_SERVEUR,
            StatutTraitementImportEnvoye = (int)CanevasImportExport.Import_statut_traitement.CANEVAS_ENREGISTRE_EN_BASE_SUR_SERVEUR,
        }
    }
}
