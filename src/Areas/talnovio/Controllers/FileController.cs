/*
 * Serves a file manager over the application's ~/documents folder. It lists subfolders for a tree,
 * lists files for grid and partial views, filters files by name prefix, saves uploads, and creates
 * or renames folders. Folder arguments for listing, upload and folder changes go through
 * DocumentsFolder, which maps "0" or an empty value to the documents root. InDocuments then throws
 * a 403 HttpException for any folder outside that root. Folder creation and renaming require an
 * "admin" role slug, checked both when the window is offered and again on the post. A few actions
 * read and update pages through the page service instead of the file system.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Web.Mvc;
using Newtonsoft.Json;
using JALNORELServiceLibrary;
using System.Collections;
using System.Drawing;
using Kendo.Mvc.UI;
using JALNOREL.Common.Models.ViewModels;
using Kendo.Mvc.Extensions;
using Kendo.Mvc;
using Jalnorel.UI.Framework.Authorization;
using JALNOREL.Common.Globalization;

namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    [Secure]
    public class FileController : JALNOREL.talnovio.Controllers.BaseController
    {

        // GET: /Talnovio/File/

        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Both values pass to the view through ViewBag as given, so an omitted parameter reaches
        /// the view as null.
        /// </summary>
        public ActionResult FilePicker(bool? choose, int? listColumnId)
        {
            ViewBag.AllowChoose = choose;
            ViewBag.ListColumnId = listColumnId;
            return View();
        }

        public ActionResult IndexDetail(int Id)
        {
            // Loads one page by id and renders it in the IndexDetail partial, the same view name
            // GetFiles renders with a list of files.
            PageViewModel menu = ServiceHelper<IPageManagerService>.Use<PageViewModel>(s => s.GetPageByPageId(Id));
            return PartialView("IndexDetail", menu);
        }

        /// <summary>
        /// Read, change, write through two separate service calls; a null reportsTo is stored as a
        /// null ParentPageId.
        /// </summary>
        public void SaveNode(int id, int? reportsTo)
        {
            PageViewModel menu = ServiceHelper<IPageManagerService>.Use<PageViewModel>(s => s.GetPageByPageId(id));
            menu.ParentPageId = reportsTo;
            ServiceHelper<IPageManagerService>.Use(s => s.Update(menu));
        }

        public JsonResult GetFolders(string id)
        {
            // Creating the root here keeps the later GetDirectories calls from failing on the
            // first visit.
            if(!Directory.Exists(Server.MapPath("~/documents")))
            {
                Directory.CreateDirectory(Server.MapPath("~/documents"));
            }
            // An empty id is the tree asking for its root node, whose id "0" DocumentsFolder later
            // maps back to ~/documents.
            if (string.IsNullOrEmpty(id))
            {
                var list = new List<TreeViewItem>()
                    {new TreeViewItem {Text = "/documents",HasChildren = true, Id="0"}};


                var tree = list.Select(e => new {id = e.Id, name = e.Text, path = e.Text, hasChildren = true});
                return Json(tree, JsonRequestBehavior.AllowGet);
            }

            var folder = DocumentsFolder(id);
            var subFolder = folder.GetDirectories();
            // Child ids append the folder name to the parent id, with "0" replaced by
            // "/documents": id "0" and child "Reports" give "/documents/Reports". The path field
            // joins with "?" and replaces only an empty id, so the same case gives "0?Reports".
            // Each child's hasChildren costs one more directory read.
            var selectList = subFolder.Select(e => new
            {
                id = ((string.IsNullOrEmpty(id) || id == "0") ? "/documents" : id) + "/" + e.Name,
                name = e.Name,
                path = ((string.IsNullOrEmpty(id)) ? "/documents" : id) + "?" + e.Name,
                hasChildren = (e.GetDirectories().Count() > 0)
            });
            return Json(selectList, JsonRequestBehavior.AllowGet);
        }

        public string GetVirtualPath(string fullPath, bool forManagement = true)
        {
            return fullPath;
        }

        public ActionResult GetFilesForGrid(string folderPath, string fullPath, [DataSourceRequest] DataSourceRequest request)
        {

            ViewBag.FolderPath = folderPath;
            ViewBag.FullPath = fullPath;

            var selectedFolder = DocumentsFolder(folderPath);
            var files = selectedFolder.GetFiles();
            // The extension test ignores case, so ".JPEG" counts as an image. FileSize is whole
            // kilobytes by integer division: 1500 bytes gives 1 and 900 bytes gives 0. The "/" in
            // the date format becomes the current culture's date separator.
            var fileList = files.Select(e => new BlobDataFileViewModel
            {
                Filename = e.Name,
                IsImage = (e.Extension.ToLowerInvariant().EndsWith("png") || e.Extension.ToLowerInvariant().EndsWith("jpg") || e.Extension.ToLowerInvariant().EndsWith("jpeg") || e.Extension.ToLowerInvariant().EndsWith("gif") || e.Extension.ToLowerInvariant().EndsWith("bmp")),
                FileDirectory = folderPath == "0" ? "/documents/" + e.Name : folderPath + "/" + e.Name,
                CreateDateString = e.CreationTime.ToString("dd/MM/yyyy HH:mm:ss"),
                FileSize = e.Length / 1024
            }).ToList();

            // ToDataSourceResult applies the grid request's paging, sorting and filtering to the
            // list already read into memory.
            return Json(fileList.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        public ActionResult DragAndDrop(string sourceId, string destinationId)
        {
            return Content("true");
        }

        /// <summary>
        /// Only answers with a status string: "forbidden" when folderPath is given and the folder
        /// named by id exists, and "false" otherwise.
        /// </summary>
        public ActionResult DeleteFolder(string id, string folderPath)
        {
            var selectedFolder = new DirectoryInfo(Server.MapPath("~" + id));
            if (!string.IsNullOrEmpty(folderPath) && selectedFolder.Exists)
            {
                return Content("forbidden");
            }

            return Content("false");
        }

        public ActionResult GetFiles(string folderPath, string fullPath, string allowChoose)
        {

            // The physical path is JavaScript-encoded so its backslashes survive being written
            // into a script string in the view.
            ViewBag.ApplicationPath = HttpUtility.JavaScriptStringEncode(System.Web.Hosting.HostingEnvironment.MapPath("~/"));
            ViewBag.FolderPath = folderPath;
            ViewBag.FullPath = fullPath;
            ViewBag.AllowCreate = true;
            // Any non-empty allowChoose enables choosing, so even the text "false" turns it on.
            ViewBag.AllowChoose = (!string.IsNullOrEmpty(allowChoose));

            var selectedFolder = DocumentsFolder(folderPath);
            var files = selectedFolder.GetFiles();
            var fileList = files.Select(e => new BlobDataFileViewModel
            {
                Filename = e.Name,
                CreateDate = e.CreationTime,
                FileSize = e.Length / 1024
            }).ToList();

            return PartialView("IndexDetail", fileList);
        }

        public ActionResult GetRoleAuthorizations(string folderId, string roleId)
        {
            return Content("");
        }

        public JsonResult GetFilesByName(string id, string searchCriteria)
        {
            var selectedFolder = DocumentsFolder(id);
            var files = selectedFolder.GetFiles();
            var fileList = files.Select(e => new BlobDataFileViewModel
            {
                Filename = e.Name,
                CreateDate = e.CreationTime,
                FileSize = e.Length / 1024
            }).ToList();
            // StartsWith is case-sensitive, so "Rep" matches "Report.pdf" but not "report.pdf". An
            // empty searchCriteria keeps every file, and a null one throws ArgumentNullException.
            fileList = fileList.Where(x => x.Filename.StartsWith(searchCriteria)).ToList();

            return Json(fileList, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Rewinds the stream and decodes it with System.Drawing. A recognised format yields a
        /// thumbnail in the source's own format, scaled to fit 150 by 150 with its aspect kept. Any
        /// decode error returns false, and thumbnailImage is always assigned, left empty when the
        /// result is false.
        /// </summary>
        private bool IsImage(ref Stream stream, out MemoryStream thumbnailImage)
        {
            thumbnailImage = new MemoryStream();
            try
            {
                stream.Seek(0, SeekOrigin.Begin);
                var image = Image.FromStream(stream);
                if (System.Drawing.Imaging.ImageFormat.Bmp.Equals(image.RawFormat)
                    || System.Drawing.Imaging.ImageFormat.Emf.Equals(image.RawFormat)
                    || System.Drawing.Imaging.ImageFormat.Exif.Equals(image.RawFormat)
                    || System.Drawing.Imaging.ImageFormat.Gif.Equals(image.RawFormat)
                    || System.Drawing.Imaging.ImageFormat.Icon.Equals(image.RawFormat)
                    || System.Drawing.Imaging.ImageFormat.Jpeg.Equals(image.RawFormat)
                    || System.Drawing.Imaging.ImageFormat.MemoryBmp.Equals(image.RawFormat)
                    || System.Drawing.Imaging.ImageFormat.Png.Equals(image.RawFormat)
                    || System.Drawing.Imaging.ImageFormat.Tiff.Equals(image.RawFormat)
                    || System.Drawing.Imaging.ImageFormat.Wmf.Equals(image.RawFormat))
                {
                    // For a 600 by 300 image, ratioX is 0.25 and ratioY is 0.5, so the smaller
                    // ratio 0.25 gives 150 by 75. A 100 by 50 image is scaled up, with ratio 1.5,
                    // to the same 150 by 75.
                    var ratioX = (double)150 / image.Width;
                    var ratioY = (double)150 / image.Height;
                    var ratio = Math.Min(ratioX, ratioY);

                    var width = (int)(image.Width * ratio);
                    var height = (int)(image.Height * ratio);
                    var img = new Bitmap(width, height);
                    Graphics.FromImage(img).DrawImage(image, 0, 0, width, height);
                    var copy = new Bitmap(img);
                    copy.Save(thumbnailImage, image.RawFormat);
                    return true;
                }
                return false; //File is not an image or unrecognized type !
            }
            catch (Exception)
            {
                //File is not an image or unrecognized type ! 
                return false;
            }

        }

        public ActionResult UploadFile(IEnumerable<HttpPostedFileBase> attachments, string folderPath)
        {

            // "0" is the tree's id for the root node.
            if(folderPath=="0")
            {
                folderPath = "/documents";
            }

            if (attachments != null)
            {
                foreach (var file in attachments)
                {
                    
                    // Some browsers send file names with full path. This needs to be stripped.
                    var fileName = Path.GetFileName(file.FileName);
                    // DocumentsFolder is resolved for each file and throws a 403 when folderPath
                    // lies outside ~/documents. A null attachments list saves nothing and still
                    // returns empty content.
                    var physicalPath = Path.Combine(DocumentsFolder(folderPath).FullName, fileName);
                    file.SaveAs(physicalPath);
                }
            }
            return Content("");
        }

        /// <summary>
        /// Null entries are skipped, and each remaining file becomes text such as "a.pdf (2048
        /// bytes)".
        /// </summary>
        private IEnumerable<string> GetFileInfo(IEnumerable<HttpPostedFileBase> files)
        {
            return files.Where(a => a != null).Select(a =>
                string.Format("{0} ({1} bytes)", Path.GetFileName(a.FileName), a.ContentLength));
        }

        public ActionResult GetFolderMenuItemWindow(string folderPath, string command, string folderName, string oldFolderName, string currentFolderId)
        {
            // The path is joined as given: "/documents" and "New" give "/documents/New".
            ViewBag.FolderFullPath = folderPath + "/" + folderName;
            // Roles are fetched from the user service on every call, and admin means any role
            // whose slug is exactly "admin".
            var roles = ServiceHelper<IUserManagerService>.Use<List<UserRoleViewModel>>(q => q.GetUserRolesByUserId(this.UserId));
            bool isAdmin = roles.Any(q => q.RoleSlug == "admin");

            switch (command)
            {
                case "newFolder":
                    {
                        if (isAdmin)
                        {
                            ViewBag.AllowCreate = true;
                            return PartialView("NewOrUpdateFolder", new { folderPath = folderPath, folderName = folderName, oldFolderName = oldFolderName, CurrentFolderId = currentFolderId });
                        }
                        else
                        {
                            ViewBag.AllowCreate = false;
                            return Content(LocalizeExtension.Localize("Bu klasör altında klasör oluşturma yetkiniz bulunmamaktadır!").ToHtmlString());
                        }
                    }
                case "edit":
                    {
                        // The root folder "0" cannot be edited even by an admin, and this message
                        // is returned without localization.
                        if(currentFolderId=="0")
                        {
                            return Content("Bu klasör düzenlenemez !");
                        }

                        if (isAdmin)
                        {
                            return PartialView("NewOrUpdateFolder", new { folderPath = folderPath, folderName = folderName, oldFolderName = oldFolderName, CurrentFolderId = currentFolderId });
                        }
                        else
                        {
                            return Content(LocalizeExtension.Localize("Bu klasör için düzenleme yetkiniz bulunmamaktadır!").ToHtmlString());
                        }
                    }
                // The authority window is returned without the admin check that the other two
                // commands make.
                case "authority":
                    return PartialView("FolderAuthorities", new { folderPath = folderPath, folderName = folderName });
                // Any other command, including null, falls through to the NewFolder partial.
                default:
                    break;
            }

            return PartialView("NewFolder", folderPath);
        }

        [HttpPost]
        public ActionResult NewOrUpdateFolder(string folderPath, string folderName, string oldFolderName, string CurrentFolderId)
        {
            int op;
            // The role check is repeated here because a direct post never passes through
            // GetFolderMenuItemWindow; Roles comes from the base controller.
            if (!Roles.Any(q => q.RoleSlug == "admin"))
            {
                return Content(LocalizeExtension.Localize("Bu klasör altında klasör oluşturma yetkiniz bulunmamaktadır!").ToHtmlString());
            }
            DirectoryInfo parentDir;
            if(CurrentFolderId=="0")
            {
                parentDir = new DirectoryInfo(Server.MapPath("~/documents"));
            }
            else
            {
                parentDir = DocumentsFolder(CurrentFolderId);
            }

            // Both names pass through InDocuments, so a name containing ".." that resolves outside
            // ~/documents throws a 403. A null oldFolderName becomes "", which makes oldPath the
            // parent folder itself.
            var selectedPath = InDocuments(new DirectoryInfo(Path.Combine(parentDir.FullName, folderName))).FullName;
            var oldPath = InDocuments(new DirectoryInfo(Path.Combine(parentDir.FullName, oldFolderName ?? ""))).FullName;

            // A rename happens only when an old name is given, that folder exists and the new name
            // is free. Otherwise CreateDirectory runs, which does nothing if the folder already
            // exists. So renaming "A" to an existing "B" returns 2 and leaves "A" in place.
            if (!string.IsNullOrEmpty(oldFolderName) && Directory.Exists(oldPath) && !Directory.Exists(selectedPath))
            {
                Directory.Move(oldPath, selectedPath);
                op = 1; //update
            }
            else
            {
                Directory.CreateDirectory(selectedPath);
                op = 2; //create
            }
            // The client receives 1 for a rename and 2 for a create.
            return Json(op, JsonRequestBehavior.AllowGet);
        }



        /// <summary>The folder under ~/documents that a request names ("0" or none: ~/documents itself).</summary>
        private DirectoryInfo DocumentsFolder(string path)
        {
            return InDocuments(new DirectoryInfo(Server.MapPath("~/" + ((string.IsNullOrEmpty(path) || path == "0") ? "/documents" : path))));
        }

        /// <summary>The folder itself when it is ~/documents or lies under it; a folder elsewhere in the application is refused.</summary>
        private DirectoryInfo InDocuments(DirectoryInfo folder)
        {
            // Trailing separators are trimmed so the root compares equal however it is written.
            // Adding the separator before StartsWith keeps a sibling such as "documents2" from
            // passing as a child of "documents". FullName has already collapsed any ".." segments.
            var root = new DirectoryInfo(Server.MapPath("~/documents")).FullName.TrimEnd(Path.DirectorySeparatorChar);
            if (folder.FullName.TrimEnd(Path.DirectorySeparatorChar) != root && !folder.FullName.StartsWith(root + Path.DirectorySeparatorChar))
            {
                throw new HttpException(403, "Bu klasöre erişim yetkiniz bulunmamaktadır!");
            }
            return folder;
        }

        public ActionResult GetActiveRoles()
        {
            // The active role list from the role service is returned unchanged as JSON.
            var roles = ServiceHelper<IRoleManagerService>.Use<List<RoleViewModel>>(s => s.GetActiveRoles());
            return Json(roles, JsonRequestBehavior.AllowGet);
        }

    }
}
