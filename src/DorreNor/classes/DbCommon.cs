namespace DorreNor.classes
{
    public static class DbCommon
    {
        /// <summary>
        /// Statuts d'un traitement d'export (T_TRAITEMENT_TRT.STT_ID).
        /// </summary>
        public enum SttStatut
        {
            StatutTraitementImportEnCours = 2,
            StatutTraitementImportTermine = 3,
            StatutTraitementImportEnvoye = 4,
        }
    }
}
