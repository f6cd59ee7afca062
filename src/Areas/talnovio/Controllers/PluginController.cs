/*
 * Lets an administrator list, upload, replace and delete plugins that ship as zip archives, and
 * restart the web application so the changes take effect. An upload is unpacked into a randomly
 * named folder under Temp. Its plugin-info JSON is then read, and the files are moved into a
 * folder named after the plugin. File changes go through a TxFileManager inside a
 * TransactionScope, so they are rolled back unless the scope is completed. An uploaded or deleted
 * plugin's name is stored in HttpContext.Application. Index reads that entry to flag plugins
 * waiting for a restart, and Recycle unloads the app domain, which clears that state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using ChinhDo.Transactions;

using Ionic.Zip;

using Kendo.Mvc.UI;

using JALNOREL.Common.Extension;
using JALNOREL.Common.Globalization;
using JALNOREL.Common.Helper;
using JALNOREL.Common.Models;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.Common.Plugins;
using JALNOREL.Common.Result;
using JALNOREL.Common.Runtime.Serialization;

using Jalnorel.UI.Framework.Authorization;
using Jalnorel.UI.Framework.Services;

namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    using System.Transactions;

    using Jalnorel.UI.Framework.Helper;

    using JALNORELServiceLibrary;

    using JALNOREL.talnovio.Controllers;
    [Secure]
    public class PluginController : BaseController
    {
        #region member
        /// <summary>
        /// Distinguishes plugins from extensions, matching the two module roots declared below.
        /// </summary>
        public enum PluginType
        {
            Plugin,
            Extension
        }
        public const string PluginPath = @"~/Modules/Plugins";
        public const string ExtensionPath = @"~/Modules/Extensions";
        #endregion
        /// <summary>
        /// Shows every plugin. IsRecycle is true only when the plugin's name has been stored in
        /// application state by an upload or delete since the app domain started, so the view can
        /// prompt for a restart.
        /// </summary>
        public ActionResult Index()
        {
            var pluginList = PluginService.Instance.SelectAll();
            foreach (var plugin in pluginList)
            {
                if (HttpContext.Application[plugin.PluginName] != null)
                    plugin.IsRecycle = true;
                else
                    plugin.IsRecycle = false;
            }

            return View(pluginList);
        }

        /// <summary>
        /// Kendo grid data source. A "Name" filter value must match a plugin name exactly, and an
        /// empty filter returns every plugin. Total is the count after filtering, and no paging or
        /// sorting from the request is applied.
        /// </summary>
        public ActionResult PluginGridRead([DataSourceRequest]DataSourceRequest request)
        {
            var searchtitle = KendoHelper.GetFilterValue(request.Filters,"Name");
            var allSitePlugin = PluginService.Instance.SelectAll();
            allSitePlugin = allSitePlugin.Where(p => string.IsNullOrEmpty(searchtitle) || p.PluginName == searchtitle).ToList();
            var result = new DataSourceResult()
            {
                Data = allSitePlugin,
                Total = allSitePlugin.Count
            };

            return Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Edit form. The name "0" opens an empty model for a new upload, and any other name loads
        /// that plugin.
        /// </summary>
        public ActionResult PluginInfo(string pluginName)
        {
            if (pluginName.IsNull())
            {
                return RedirectToAction("Index");
            }
            var plugin = pluginName != "0" ? PluginService.Instance.SelectByPluginName(pluginName) : new PluginViewModel();

            return View(plugin);
        }
        /// <summary>
        /// Saves the form. An empty PluginName means a new upload, and a set PluginName means the
        /// existing plugin is replaced by a new zip or left as it is.
        /// </summary>
        [HttpPost]
        public ActionResult PluginInfo(PluginViewModel pluginViewModel)
        {
            if (ModelState.IsValid)
            {
                if (pluginViewModel.PluginName.IsNull())
                {
                    // A new plugin cannot be created without a non-empty zip upload.
                    if (pluginViewModel.zipPostFile == null || pluginViewModel.zipPostFile.ContentLength == 0)
                    {
                        ModelState.AddModelError("", "Zip file alanı boş geçilemez!".Localize().ToHtmlString());
                        return View(pluginViewModel);
                    }

                    // The extension check is case-sensitive, so a file named "X.ZIP" is rejected.
                    if (!pluginViewModel.zipPostFile.FileName.EndsWith(".zip"))
                    {
                        ModelState.AddModelError("", "File upload alanından sadece zip dosyası yüklenebilir");
                        return View(pluginViewModel);
                    }

                    var fileMgr = new TxFileManager();
                    using (var transactionScope = new TransactionScope())
                    {
                        try
                        {
                            // UploadPlugin reports most problems through a Failed result instead
                            // of throwing, so both paths below must return the form with the error
                            // text.
                            var result = UploadPlugin(pluginViewModel, fileMgr);
                            if (result.ResultType == ResultType.Failed)
                            {
                                ModelState.AddModelError("", result.Text);
                                transactionScope.Complete();

                                return View(pluginViewModel);
                            }

                            // The plugin name comes from the archive's JSON, not the form. It is
                            // copied back so the application-state key set after this block uses
                            // the real name.
                            var pluginInfo = result.Entity as PluginInfo;
                            pluginViewModel.PluginName = pluginInfo.PluginName;

                            transactionScope.Complete();
                        }
                        catch (Exception ex)
                        {
                            // When an exception escapes, the scope is disposed without Complete,
                            // so TxFileManager undoes the file operations done so far.
                            this.ModelState.AddModelError("", ex.Message);
                            return View(pluginViewModel);
                        }


                    }


                }
                else
                {
                    var pluginInfo = PluginService.Instance.SelectByPluginName(pluginViewModel.PluginName);

                    // In edit mode the zip is optional, but a file that is supplied must still end
                    // in ".zip".
                    if (pluginViewModel.zipPostFile != null && pluginViewModel.zipPostFile.ContentLength != 0 && !pluginViewModel.zipPostFile.FileName.EndsWith(".zip"))
                    {
                        ModelState.AddModelError("", "File upload alanından sadece zip dosyası yüklenebilir".Localize().ToHtmlString());
                        return View(pluginViewModel);
                    }

                    var fileMgr = new TxFileManager();

                    var transactionScope = new TransactionScope();
                    try
                    {

                        var pluginPath = new PluginPath(pluginInfo.PluginName);


                        if (pluginViewModel.zipPostFile != null && pluginViewModel.zipPostFile.ContentLength != 0)
                        {

                            // The old plugin folder is removed before the new archive is unpacked,
                            // so files missing from the new version do not remain. If a later step
                            // fails, the deletion is rolled back with the scope.
                            fileMgr.DeleteDirectory(pluginPath.PhysicalPath);
                            // Confirms the folder is really gone before uploading into the same
                            // path.
                            var result = !Directory.Exists(pluginPath.PhysicalPath);
                            if (result)
                            {
                                var uploadPlugin = UploadPlugin(pluginViewModel, fileMgr);

                                if (uploadPlugin.ResultType == ResultType.Failed)
                                {
                                    ModelState.AddModelError("", uploadPlugin.Text);
                                    return View(pluginViewModel);
                                }
                            }
                            else
                            {
                                ModelState.AddModelError("", "Dizin silme hatası");
                                return View(pluginViewModel);
                            }
                        }
                        else
                        {
                            //plugin editlenirken zip dosyası yüklenmediği zaman eski referans kaybolmasın diye
                            pluginViewModel.zipPostFile = pluginInfo.zipPostFile;
                        }
                        transactionScope.Complete();
                    }
                    catch (Exception ex)
                    {
                        this.ModelState.AddModelError("", ex.Message);
                        return View(pluginViewModel);
                    }
                    finally
                    {
                        // The scope is disposed manually here because it is not in a using block.
                        // Disposing without Complete rolls back the delete and move done through
                        // fileMgr.
                        transactionScope.Dispose();
                    }
                }

                // Marks the plugin as changed so Index shows that a restart is needed.
                HttpContext.Application[pluginViewModel.PluginName] = pluginViewModel.PluginName;
                return RedirectToAction("Index");
            }
            return View(pluginViewModel);
        }

        /// <summary>
        /// Returns a JSON string: "success", a failure message, or the exception text. The plugin
        /// folder and the matching module records are removed in one scope.
        /// </summary>
        public ActionResult DeletePluginById(string pluginName)
        {

            var fileMgr = new TxFileManager();
            using (var transactionScope = new TransactionScope())
            {
                try
                {
                    var pluginInfo = PluginService.Instance.SelectByPluginName(pluginName);
                    var pluginPath = new PluginPath(pluginInfo.PluginName);
                    fileMgr.DeleteDirectory(pluginPath.PhysicalPath);
                    var result = !Directory.Exists(pluginPath.PhysicalPath);

                    var module = ServiceHelper<IModuleManagerService>.Use(s => s.GetModuleByAlias(pluginInfo.PluginName)).FirstOrDefault();
                    // Both results default to 1, so when no module has the plugin's alias, only
                    // the directory deletion decides success.
                    int moduleResult = 1;
                    int siteModuleResult = 1;
                    if (module != null)
                    {
                        moduleResult = ServiceHelper<IModuleManagerService>.Use(s => s.DeleteModuleByAlias(module.Alias));
                        siteModuleResult = ServiceHelper<IModuleManagerService>.Use(s => s.DeleteSiteModuleRole(module.Id));

                    }

                    // The scope completes only when the folder is gone and both module deletions
                    // returned 1. Otherwise disposal restores the folder.
                    if (result && moduleResult.Equals(1) && siteModuleResult.Equals(1))
                    {
                        transactionScope.Complete();
                    }
                    else
                    {
                        return Json("Plugin silinemedi", JsonRequestBehavior.AllowGet);
                    }

                    // Records the change so Index flags the plugin for a restart.
                    HttpContext.Application[pluginInfo.PluginName] = pluginInfo.PluginName;
                }
                catch (Exception ex)
                {
                    return Json(ex.Message, JsonRequestBehavior.AllowGet);
                }


                return Json("success", JsonRequestBehavior.AllowGet);
            }
        }
        [HttpGet]
        public ActionResult Recycle()
        {
            // Unload a second later, so the browser's request for the list that this redirect sends it to is answered by this application before it unloads.
            System.Threading.Tasks.Task.Delay(1000).ContinueWith(t => HttpRuntime.UnloadAppDomain());
            return RedirectToAction("Index", "Plugin");
        }

        #region helper methods

        /// <summary>
        /// Unpacks the posted zip into a fresh Temp subfolder and reads the plugin-info JSON from
        /// it. A plugin name that already exists or is not a single folder name is refused.
        /// Otherwise the files are moved into that plugin's folder and PluginService is reloaded.
        /// Success carries the PluginInfo in Entity. The temp folder is deleted in every case, but
        /// an unsafe entry path throws before the try block and escapes to the caller.
        /// </summary>
        private OperationResult UploadPlugin(PluginViewModel pluginViewModel, TxFileManager fileMgr)
        {
            var operationResult = new OperationResult(ResultType.Success);
            var pluginPath = new PluginPath("Temp");
            // Uses a 10-character random folder name so that concurrent uploads do not share a
            // folder.
            var tempOldFolder = Path.Combine(pluginPath.PhysicalPath, CommonHelper.GenerateAlphaNumericString(10));
            if (Directory.Exists(tempOldFolder))
            {
                DirectoryHelper.DeleteWithFiles(tempOldFolder);
            }
            fileMgr.CreateDirectory(tempOldFolder);
            using (var memoryStream = new MemoryStream())
            {
                pluginViewModel.zipPostFile.InputStream.CopyTo(memoryStream);
                // Keeps the raw archive bytes on the view model. The stream is then rewound,
                // because CopyTo left it at the end and ZipFile.Read must start from byte 0.
                pluginViewModel.ZipFile = memoryStream.ToArray();
                memoryStream.Position = 0;
                // The trailing separator stops sibling folders from matching. For example, root
                // "...\Temp\ab12\" does not prefix "...\Temp\ab123\x".
                var extractRoot = Path.GetFullPath(tempOldFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                using (var zip = ZipFile.Read(memoryStream))
                {
                    foreach (var entry in zip)
                    {
                        var targetPath = Path.GetFullPath(Path.Combine(tempOldFolder, entry.FileName));
                        // Rejects entries whose resolved path leaves the extract folder. For
                        // example, "../x.dll" resolves to "...\Temp\x.dll", which fails the prefix
                        // test and throws before anything outside the folder is written.
                        if (!targetPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Zip dosyası geçersiz bir dosya yolu içeriyor");
                        }
                        entry.Extract(tempOldFolder, ExtractExistingFileAction.OverwriteSilently);
                    }
                }
            }
            try
            {
                //temp dizinindeken json dosyasını okuyoruz
                var fileName = Path.Combine(tempOldFolder, PluginService.PluginInfoFileName);
                var pluginInfo = JsonSerializationHelper.DeserializeFile<PluginInfo>(fileName);
                // A name already known to PluginService fails here, so replacing a plugin depends
                // on its earlier removal from the service's list.
                var pluginViewModelSelectByName = PluginService.Instance.SelectByPluginName(pluginInfo.PluginName);
                if (pluginViewModelSelectByName != null)
                {
                    operationResult.ResultType = ResultType.Failed;
                    operationResult.Text = string.Format("{0} isimli plugin daha önce sisteme yüklenmiştir.Lütfen güncelleme işlemi yapınız".Localize().ToHtmlString(), pluginInfo.PluginName);
                    return operationResult;
                }


                // The JSON name becomes a folder name, so separators, "." and ".." must not let it
                // point outside the plugin root.
                if (!IsSingleFolderName(pluginInfo.PluginName))
                {
                    operationResult.ResultType = ResultType.Failed;
                    operationResult.Text = "Geçersiz plugin adı";
                    return operationResult;
                }

                //jsonda okunan plugin adı ile fiziksel pluginpath oluşturuluyor
                var pluginPathNew = new PluginPath(pluginInfo.PluginName);
                pluginPathNew.CreatePluginFolder();
                //dosyalar taşınıyor
                DirectoryHelper.MoveWithFiles(tempOldFolder, pluginPathNew.PhysicalPath);
                //geriye result dönülüyor
                operationResult.Entity = pluginInfo;
                // Reloads the service so later lookups, including the duplicate check above, see
                // the new plugin.
                PluginService.Instance.ReLoad();
            }
            catch (Exception ex)
            {
                // Turns any read, parse or move error into a Failed result instead of an
                // exception.
                operationResult.ResultType = ResultType.Failed;
                operationResult.Text = ex.FullExceptionMessage();
            }
            finally
            {
                //temp dizinini siliyoruz
                DirectoryHelper.DeleteWithFiles(tempOldFolder);
            }
            return operationResult;
        }

        /// <summary>
        /// True only for a non-blank name with no invalid file-name characters that is not "." or
        /// "..". For example, "Blog" passes, while "a/b" and ".." fail.
        /// </summary>
        private static bool IsSingleFolderName(string name)
        {
            return !string.IsNullOrWhiteSpace(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name != "."
                && name != "..";
        }

        #endregion
    }
}
