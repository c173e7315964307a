/*
 * Decides whether a user holds the qualifications that the XML rules require for a mission and a
 * set of objects with their families. The rule file is read and deserialized again on each call.
 * If no rule applies, the method returns true without touching the database. Otherwise it loads
 * the user's qualification triples from V_Lien_ActeurQualification and checks them group by group.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using System.Xml.Serialization;

namespace DorreNor.classes
{
    /// <summary>
    /// Règles de qualification (fichier XML "data-set" désigné par le paramètre RegleQualifFile) : une règle
    /// s'applique à la mission et à l'objet demandés, et à ses familles ; l'utilisateur doit détenir, dans la vue
    /// V_Lien_ActeurQualification, au moins une qualification de chaque regroupement des règles applicables.
    /// </summary>
    public static class RegleQualif
    {
        public static bool GetRegleQualif(string _user, string dordevioName, int mission, Dictionary<int, List<int>> rubrique_famille, out string query)
        {
            // query stays empty when no rule applies, so a non-empty value means the database was
            // actually read.
            query = "";
            dataset regles;
            using (Stream stream = File.OpenRead(HostingEnvironment.MapPath(ConfigurationManager.AppSettings["RegleQualifFile"])))
            {
                regles = (dataset)new XmlSerializer(typeof(dataset)).Deserialize(stream);
            }

            // A rule applies when its Mission matches, its Objet is a key of rubrique_famille, and
            // it lists no family or shares one with that key's list. A null dictionary leaves no
            // rule applicable, and a null family list lets only rules without families apply.
            List<RegleXML> applicables = (regles.Qualifications ?? new RegleXML[0]).Where(r => r.Mission == mission
                && rubrique_famille != null && rubrique_famille.ContainsKey(r.Objet)
                && (r.FamilleList.Count == 0 || r.FamilleList.Intersect(rubrique_famille[r.Objet] ?? new List<int>()).Any())).ToList();
            if (applicables.Count == 0)
                return true;

            query = "SELECT ID_QUALIFICATION, ID_SPECIALISATION, ID_NIVEAU FROM V_Lien_ActeurQualification WHERE LOGIN = @LOGIN";
            List<int[]> qualifications = new List<int[]>();
            string dordevioConnectString = string.Format(DorreNorService.DefaultSourceConnectString, dordevioName);
            DorreNorSvcSettings settings = new DorreNorSvcSettings(dordevioConnectString, dordevioConnectString);
            using (SqlConnection conn = settings.BirectionalConnection.OpenServerDbConnetion())
            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                cmd.CommandTimeout = DorreNorService.SqlCommandTimeout;
                cmd.Parameters.AddWithValue("@LOGIN", (object)_user ?? string.Empty);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        qualifications.Add(new[] { reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2) });
                }
            }

            // Each Regroupement group passes if any one of its rules equals a held (qualification,
            // specialisation, niveau) row. With groups A = {r1, r2} and B = {r3}, holding r2 and
            // r3 passes, while holding only r1 fails.
            return applicables.GroupBy(r => r.Regroupement).All(groupe => groupe.Any(r => qualifications.Any(q =>
                q[0] == r.idQualification && q[1] == r.idSpecialisation && q[2] == r.idNiveau)));
        }
    }
}
