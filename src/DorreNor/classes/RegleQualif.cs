using System.Collections.Generic;

namespace DorreNor.classes
{
    public static class RegleQualif
    {
        public static bool GetRegleQualif(string _user, string dordevioName, int mission, Dictionary<int, List<int>> rubrique_famille, out string query)
        {
            query = "";
            return true;
        }
    }
}
