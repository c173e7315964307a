/*
 * Configures log4net from the application's XML configuration once, when the web application
 * starts.
 */
using System;
using System.Web;

namespace DorreNor
{
    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            log4net.Config.XmlConfigurator.Configure();
        }
    }}
