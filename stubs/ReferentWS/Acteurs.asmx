<%@ WebService Language="C#" Class="ReferentStandIn.Acteurs" %>
// Stand-in for the Referent web service (units and actors) that DordevioFilterField asks through the
// proxy DorreNor.ReferentWS.Acteurs. It answers only InfoUniteProd_2 and InfoActeur_2, from its own data
// file App_Data/referent.xml; an unknown id gives an empty table.
using System.Data;
using System.Web.Services;

namespace ReferentStandIn
{
    [WebService(Namespace = "http://tempuri.org/")]
    public class Acteurs : WebService
    {
        [WebMethod]
        public DataSet InfoUniteProd_2(string numUnite)
        {
            return Find("Unite", "NUMUNITE", numUnite);
        }

        [WebMethod]
        public DataSet InfoActeur_2(string login, string noOrdre)
        {
            return Find("Acteur", "NOORDRE", noOrdre);
        }

        DataSet Find(string table, string key, string id)
        {
            DataSet data = new DataSet();
            data.ReadXml(Server.MapPath("~/App_Data/referent.xml"));
            DataTable found = data.Tables[table].Clone();
            foreach (DataRow row in data.Tables[table].Rows)
                if (row[key].ToString() == id)
                    found.ImportRow(row);
            DataSet result = new DataSet("Referent");
            result.Tables.Add(found);
            return result;
        }
    }
}
