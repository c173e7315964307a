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
