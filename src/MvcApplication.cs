/*
 * The application class derives from HttpApplicationExecuter and declares no members of its own,
 * so all of its lifecycle behaviour comes from that base class.
 */
using Jalnorel.UI.Framework.Enums;
using Jalnorel.UI.Framework.Initialize;
using Jalnorel.UI.Framework.Utilities;
using Jalnorel.UI.Framework.View;
using Jalnorel.UI.Framework.Web.Http;
using Jalnorel.UI.Framework.Web.Mvc;
using JALNOREL.Common.Runtime;
using Jalnorel.UI.App_Start;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Optimization;
using JALNOREL.Common;
using System.Web.Routing;
using Microsoft.Owin;
using Owin;

namespace Jalnorel.UI
{
    public class MvcApplication : HttpApplicationExecuter
    {
        
    }
}
