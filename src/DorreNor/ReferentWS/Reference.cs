using System.CodeDom.Compiler;

namespace DorreNor.ReferentWS
{
    [GeneratedCode("System.Web.Services", "4.8.3761.0")]
    public delegate void HelloWorldCompletedEventHandler(object sender, HelloWorldCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.8.3761.0")]
    public delegate void InfoActeurCompletedEventHandler(object sender, InfoActeurCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.8.3761.0")]
    public delegate void InfoActeurReseauCompletedEventHandler(object sender, InfoActeurReseauCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.8.3761.0")]
    public delegate void InfoActeurReseau_2CompletedEventHandler(object sender, InfoActeurReseau_2CompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.8.3761.0")]
    public delegate void InfoActeur_2CompletedEventHandler(object sender, InfoActeur_2CompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.8.3761.0")]
    public delegate void InfoUniteProdCompletedEventHandler(object sender, InfoUniteProdCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.8.3761.0")]
    public delegate void InfoUniteProd_2CompletedEventHandler(object sender, InfoUniteProd_2CompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.8.3761.0")]
    public delegate void IsAutorizedWSCompletedEventHandler(object sender, IsAutorizedWSCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.8.3761.0")]
    public delegate void IsAutorizedWSGazCompletedEventHandler(object sender, IsAutorizedWSGazCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.8.3761.0")]
    public delegate void ListeActeursCompletedEventHandler(object sender, ListeActeursCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.8.3761.0")]
    public delegate void ListeActeurs_2CompletedEventHandler(object sender, ListeActeurs_2CompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.8.3761.0")]
    public delegate void ListeOrgSaAssociesCompletedEventHandler(object sender, ListeOrgSaAssociesCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.8.3761.0")]
    public delegate void ListeUnitesProdCompletedEventHandler(object sender, ListeUnitesProdCompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.8.3761.0")]
    public delegate void ListeUnitesProd_2CompletedEventHandler(object sender, ListeUnitesProd_2CompletedEventArgs e);

    [GeneratedCode("System.Web.Services", "4.8.3761.0")]
    public delegate void VersionCompletedEventHandler(object sender, VersionCompletedEventArgs e);
}

namespace DorreNor.ReferentWS
{
    using System.Data;
    using System.Web.Services;
    using System.Web.Services.Protocols;

    [GeneratedCode("System.Web.Services", "4.8.3761.0")]
    [WebServiceBinding(Name = "ActeursSoap", Namespace = "http://tempuri.org/")]
    public partial class Acteurs : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://tempuri.org/InfoUniteProd_2", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public DataSet InfoUniteProd_2(string numUnite)
        {
            return (DataSet)this.Invoke("InfoUniteProd_2", new object[] { numUnite })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/InfoActeur_2", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public DataSet InfoActeur_2(string login, string noOrdre)
        {
            return (DataSet)this.Invoke("InfoActeur_2", new object[] { login, noOrdre })[0];
        }
    }

    public class HelloWorldCompletedEventArgs : System.EventArgs { }
    public class InfoActeurCompletedEventArgs : System.EventArgs { }
    public class InfoActeurReseauCompletedEventArgs : System.EventArgs { }
    public class InfoActeurReseau_2CompletedEventArgs : System.EventArgs { }
    public class InfoActeur_2CompletedEventArgs : System.EventArgs { }
    public class InfoUniteProdCompletedEventArgs : System.EventArgs { }
    public class InfoUniteProd_2CompletedEventArgs : System.EventArgs { }
    public class IsAutorizedWSCompletedEventArgs : System.EventArgs { }
    public class IsAutorizedWSGazCompletedEventArgs : System.EventArgs { }
    public class ListeActeursCompletedEventArgs : System.EventArgs { }
    public class ListeActeurs_2CompletedEventArgs : System.EventArgs { }
    public class ListeOrgSaAssociesCompletedEventArgs : System.EventArgs { }
    public class ListeUnitesProdCompletedEventArgs : System.EventArgs { }
    public class ListeUnitesProd_2CompletedEventArgs : System.EventArgs { }
    public class VersionCompletedEventArgs : System.EventArgs { }
}
