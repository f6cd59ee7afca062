/*
 * Serves the screens and Kendo grid endpoints for data sources, which are stored query definitions
 * kept as JSON text or as stored-procedure references, each with named parameters. Parameter
 * editing keeps a working list in Session under "DataSource" plus the data source id:
 * ParameterRead fills it, EditInCellParameterRead shows it, and the update, insert and save
 * actions clear it so the next read comes from the service. ReadResultDataSource runs a definition
 * with sample values and returns its first table with generated C# code. GenerateJsonObject builds
 * insert, update, delete or select definitions from a list's table, using the nested classes as
 * JSON shapes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Collections.Specialized;
using System.Text;
using System.Text.RegularExpressions;
using System.Transactions;
using System.Web.Mvc;
using Kendo.Mvc.UI;
using JALNOREL.Common.Extension;
using JALNOREL.Common.Globalization;
using JALNOREL.Common.Models.ViewModels;
using JALNORELServiceLibrary;
using JALNOREL.Common.Result;
using JALNOREL.talnovio.Controllers;
using JALNOREL.Common.Json;
using Jalnorel.UI.Framework.Authorization;
using Newtonsoft.Json;
using Kendo.Mvc.Extensions;

namespace Jalnorel.UI.Areas.talnovio.Controllers
{
    /// <summary>
    /// Each action reaches storage only through ServiceHelper, one service call per Use, so the
    /// loops below make one call per item they touch.
    /// </summary>
    [SecureAttribute]
    public class DataSourceController : BaseController
    {
        /// <summary>
        /// Returns the SQL that GenerateSql builds for the integer taken from the Key query-string
        /// value, as plain text.
        /// </summary>
        public string Test()
        {
            string sql=
                ServiceHelper<IDataSourceManagerService>.Use(s => 
                    s.GenerateSql(Request.QueryString["Key"].ToInt()));
           return sql;
        }
        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Renders the same Index view, so both routes show the same grid.
        /// </summary>
        public ActionResult List()
        {
            return View("Index");
        }

        /// <summary>
        /// Feeds the data source grid, optionally narrowed to definitions whose parsed Query names
        /// listName among its Lists; paging, sorting and filtering from the Kendo request are
        /// applied last.
        /// </summary>
        public ActionResult Index_Read([DataSourceRequest] DataSourceRequest request, string listName)
        {
            // The always-true predicate loads every data source; narrowing by list happens in
            // memory after each Query is parsed.
            var resultList =
                ServiceHelper<IDataSourceManagerService>.Use(i => i.GetListByCriteria(x => true));
            var resultModelList = new List<DataSourceViewModel>();
            var settings = new JsonSerializerSettings();
            // StringConverter is registered for JSonObject deserialization; Query text that still
            // fails to parse is swallowed and leaves query null.
            settings.Converters.Add(new StringConverter());
            foreach (var result in resultList)
            {
                JSonObject query = null;
                try
                {
                    query = JsonConvert.DeserializeObject<JSonObject>(result.Query, settings);
                }
                catch (Exception)
                {
                }
                    // With a list filter, a parsed entry is kept only when one of its Lists names
                    // equals listName ignoring case, so "Orders" matches "orders". An unparseable
                    // entry fails this test and falls to the else branch, so it is kept with ERROR
                    // markers even when a filter is given.
                    if (listName != null && query != null)
                    {
                        if (query.Lists.Any(i => i.Name.ToLower() == listName.ToLower()))
                        {
                            result.Action = query.Action.ToString();
                            // Appends each list name followed by ", ", so lists A and B give "A,
                            // B, " with a trailing separator.
                            result.ListNames = query.Lists.Aggregate(string.Empty, (current, list) => current + (list.Name + ", "));
                            resultModelList.Add(result);
                        }
                    }
                    else
                    {
                        // Entries whose Query could not be parsed stay visible with ERROR in both
                        // columns instead of being dropped.
                        if (query==null)
                        {
                            result.Action = "ERROR";
                            result.ListNames = "ERROR";
                        }
                        else
                        {
                            result.Action = query.Action.ToString();
                            result.ListNames = query.Lists.Aggregate(string.Empty, (current, list) => current + (list.Name + ", "));                            
                        }
                        resultModelList.Add(result);
                    }

                
            }

            var dsResult = GetPagingDataSourceResult(request, resultModelList);
            return Json(dsResult, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Reads the parameter grid for data source id, preferring the working copy in Session over
        /// the saved parameters, so rows parsed by ParameterRead appear before they are inserted.
        /// </summary>
        public ActionResult EditInCellParameterRead([DataSourceRequest] DataSourceRequest request, int id)
        {
            List<DataSourceParameterViewModel> viewParameters;
            if (Session["DataSource" + id] != null)
            {
                viewParameters = (List<DataSourceParameterViewModel>)Session["DataSource" + id];       
            }
            else
            {
                viewParameters=ServiceHelper<IDataSourceManagerService>.Use(s => s.GetDataSourceParameterByDataSourceId(id.ToInt()));
            }

            foreach (var model in viewParameters)
            {
                
                // GetDataTypes is fetched again for every parameter, and First throws
                // InvalidOperationException when no data type matches the parameter's DataType
                // code.
                var dataTypeModel=
                    ServiceHelper<IDataSourceManagerService>.Use(s => s.GetDataTypes()).First(i => i.DataType == model.DataType);
                // The grid's data type and default value editors bind to these nested view models;
                // DefaultValue is carried over unchanged.
                model.DataTypeViewModel=new DataTypeViewModel(){DataType = dataTypeModel.DataType,DataTypeName = dataTypeModel.DataTypeName};
                model.DefaultValueViewModel =new DefaultValueModel() { DataType = dataTypeModel.DataType,Value = model.DefaultValue };

            }


            return Json(viewParameters.ToDataSourceResult(request));
        }

        /// <summary>
        /// Saves each edited parameter one by one; the lookup list chosen in the editor is copied
        /// only when its Id is nonzero, so the Id 0 placeholder leaves LookupListId as posted.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult EditInCellParameterUpdate([DataSourceRequest] DataSourceRequest request, [Bind(Prefix = "models")] List<DataSourceParameterViewModel> viewModels)
        {
            if (viewModels != null && ModelState.IsValid)
            {
                foreach (var viewModel in viewModels)
                {
                    if (viewModel.ListViewModel.Id != 0)
                    {
                        viewModel.LookupListId = viewModel.ListViewModel.Id;
                    }
                    // The grid edits DataTypeViewModel, so its code is copied back onto DataType
                    // before it is checked and saved.
                    viewModel.DataType = viewModel.DataTypeViewModel.DataType;
                    if (viewModel.DataType==50)
                    {
                        // Data type code 50 never keeps a lookup list, whatever the editor chose.
                        viewModel.LookupListId = null;
                    }
                    ServiceHelper<IDataSourceManagerService>.Use(a => a.UpdateDataSourceParameter(viewModel));
                    // Dropping the working copy makes the next EditInCellParameterRead reload the
                    // saved parameters from the service.
                    Session["DataSource" + viewModel.DataSourceId] = null;
                }
            }
            return Json(viewModels.ToDataSourceResult(request, ModelState));
        }

        /// <summary>
        /// Replaces the whole parameter set of data source id with the posted rows rather than
        /// adding to it: the saved rows are snapshotted, all are deleted, then each posted row is
        /// inserted.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult EditInCellParameterInsert([DataSourceRequest] DataSourceRequest request, [Bind(Prefix = "models")] List<DataSourceParameterViewModel> viewModels, int id)
        {
            if (viewModels != null && ModelState.IsValid)
            {
                // Snapshot taken before the delete so the catch block can put it back.
                var savedParameters = ServiceHelper<IDataSourceManagerService>.Use(a => a.GetDataSourceParameterByDataSourceId(id));
                try
                {
                    ServiceHelper<IDataSourceManagerService>.Use(a => a.DeleteDataSourceParameter(id));
                    foreach (var viewModel in viewModels)
                    {
                        // Every posted row is attached to the id from the request, whatever
                        // DataSourceId it carried.
                        viewModel.DataSourceId = id;

                        // Same lookup-list rule as EditInCellParameterUpdate, but without the
                        // reset for data type code 50.
                        if (viewModel.ListViewModel.Id != 0)
                        {
                            viewModel.LookupListId = viewModel.ListViewModel.Id;
                        }
                        viewModel.DataType = viewModel.DataTypeViewModel.DataType;

                        ServiceHelper<IDataSourceManagerService>.Use(a => a.InsertDataSourceParameter (viewModel));
                        Session["DataSource" + viewModel.DataSourceId] = null;

                    }

                }
                catch (Exception ex)
                {
                    // put the parameters back as they were before the delete
                    ServiceHelper<IDataSourceManagerService>.Use(a => a.DeleteDataSourceParameter(id));
                    // Restoring first deletes any rows already inserted, then reinserts the
                    // snapshot one row at a time; the failure is reported through ModelState with
                    // the exception message appended.
                    savedParameters.ForEach(p => ServiceHelper<IDataSourceManagerService>.Use(a => a.InsertDataSourceParameter(p)));
                    ModelState.AddModelError("", "Unable to delete list permission. " + ex.Message);
                }

            }

            // An empty object tells the grid the save succeeded; otherwise only the model errors
            // are returned.
            return Json(ModelState.IsValid ? new { } : ModelState.ToDataSourceResult());
        }

        /// <summary>
        /// Builds the working parameter list for the editor and parks it in Session; refresh must
        /// be exactly "True" to rebuild from the query or procedure, and any other value reloads
        /// the saved parameters.
        /// </summary>
        [HttpPost]
        public ActionResult ParameterRead(string dataSourceQuery, string refresh, string datasourceId, int datasourceType, string storedProcedure)
        {
            var parameters = new List<DataSourceParameterViewModel>();
            if (refresh=="True")
            {
                // Type 0 takes parameters from $name$ placeholders in the query text; any other
                // type asks the service for the named stored procedure's parameters.
                if (datasourceType == 0)
                {
                    string queryString = Uri.UnescapeDataString(dataSourceQuery);
                    string result = "";

                    if (!string.IsNullOrWhiteSpace(queryString))
                    {
                        // The lazy pattern takes the shortest $...$ run and, because . excludes
                        // newlines, never spans lines. For "where a=$Id$ and b=$Name$" the matches
                        // join to "$Id$;$Name$;", the split gives "$Id$", "$Name$" and an empty
                        // last entry that the filter drops, yielding parameters Id and Name. A
                        // placeholder used twice yields two parameters with the same name.
                        var regex = new Regex(@"\$.*?\$");
                        MatchCollection m = regex.Matches(queryString);
                        result = m.Cast<Match>().Aggregate("", (current, p) => current + p.Value + ";");
                    }
                    var array = result.Split(';');
                    var list = new List<DataSourceParameterViewModel>();

                    foreach (var param in array.Where(i => !string.IsNullOrWhiteSpace(i)))
                    {
                        // New placeholders start as type code 1 with no lookup list (Id 0) and an
                        // empty default value.
                        list.Add(new DataSourceParameterViewModel()
                        {
                            DataSourceId = datasourceId.ToInt(),
                            DataType = 1,//MString
                            Name = param.Replace("$", ""),
                            ListViewModel = new DataSourceParameterListViewModel() { Id = 0, Title = "" },
                            DefaultValueViewModel = new DefaultValueModel() { DataType = 1, Value = "" }
                        });
                    }
                    parameters = list;
                }
                else
                {
                    parameters =
                    ServiceHelper<IDataSourceManagerService>.Use(s => s.GetProcedureParameters(storedProcedure));
                }

            }
            else
            {
                parameters =
                  ServiceHelper<IDataSourceManagerService>.Use(s => s.GetDataSourceParameterByDataSourceId(datasourceId.ToInt()));
            }

            foreach (var model in parameters)
            {

                // Same enrichment as EditInCellParameterRead; First throws when a parameter's
                // DataType code, including one reported for a procedure, has no match in
                // GetDataTypes.
                var dataTypeModel =
                    ServiceHelper<IDataSourceManagerService>.Use(s=>s.GetDataTypes()).First(i => i.DataType == model.DataType);
                model.DataTypeViewModel = new DataTypeViewModel() { DataType = dataTypeModel.DataType, DataTypeName = dataTypeModel.DataTypeName };
                model.DefaultValueViewModel = new DefaultValueModel() { DataType = dataTypeModel.DataType, Value = model.DefaultValue };
            }

            ViewBag.Parameters = parameters;


            // An empty result is stored as a fresh empty list rather than nothing, so
            // EditInCellParameterRead still finds a session entry and shows no rows instead of
            // reloading saved ones. The key is built from the datasourceId string, which equals
            // the integer-based key used elsewhere when the text is the same number.
            Session["DataSource" + datasourceId] = parameters.Count == 0 ? new List<DataSourceParameterViewModel>() : parameters;
            // Only an acknowledgement is returned; the grid fetches the rows afterwards through
            // EditInCellParameterRead.
            return Json("OK");
        }

        /// <summary>
        /// Applies the Kendo request's paging, sorting and filtering to an in-memory copy of the
        /// list.
        /// </summary>
        private static DataSourceResult GetPagingDataSourceResult(DataSourceRequest request, List<DataSourceViewModel> modelList)
        {
            var dsResult = modelList.ToList().ToDataSourceResult(request);
            return dsResult;
        }



        /// <summary>
        /// Shows the edit form for a data source, sending a request without id back to List. The
        /// ViewBag entries feed the parameter grid's editors: all data types with the first as
        /// default, every list converted for the lookup editor, and a placeholder list with Id 0
        /// that means no selection.
        /// </summary>
        public ActionResult DataSourceInfo(int? id)
        {
            if (id.IsNull())
                return RedirectToAction("List");
            ViewBag.ActiveDataSourceId = id;

            ViewBag.DataTypes = ServiceHelper<IDataSourceManagerService>.Use(s => s.GetDataTypes());
            ViewBag.DefaultDataType = ServiceHelper<IDataSourceManagerService>.Use(s => s.GetDataTypes()).First();
            var listData = ServiceHelper<IListManagerService>.Use(s => s.GetAllList()).ToModel<ListViewModel, DataSourceParameterListViewModel>();
            ViewBag.Lists = listData;
            ViewBag.DefaultList = new DataSourceParameterListViewModel() { Id = 0, Title = "Seçiniz" };

            // The model is fetched for id 0 as well; a new definition then gets a fresh upper-case
            // GUID as its Key.
            var model = ServiceHelper<IDataSourceManagerService>.Use(s => s.GetDataSourceById(id.ToInt()));
            if (id != null && id== 0)
            {
                model.Key = Guid.NewGuid().ToString().ToUpper();
                return View(model);
            }
            else
            {
                return View(model);
            }
        }

        /// <summary>
        /// Rejects a missing Title with a localized model error and redisplays the form; otherwise
        /// inserts when Id is 0 or updates, then redirects to the GET action with the stored id so
        /// a page refresh does not post again.
        /// </summary>
        [HttpPost]
        public ActionResult DataSourceInfo(DataSourceViewModel model)
        {
            if (model.Title.IsNull())
            {
               ModelState.AddModelError("",LocalizeExtension.Localize("Başlık alanı boş geçilemez").ToHtmlString());
            }
            if (!ModelState.IsValid)
            {
                return View(model);
            }
            DataSourceViewModel result;

            if (model.Id == 0)
            {
                // Creation date and creating user are set only for new rows.
                model.CreateDate = DateTime.Now;
                model.CreatedBy = UserId;
                result = ServiceHelper<IDataSourceManagerService>.Use(a => a.InsertDataSource(model));
                // Clears the working copy kept under id 0, where parameters of a not-yet-saved
                // definition were parked.
                Session["DataSource" + model.Id] = null;
            }
            else
            {
                result = ServiceHelper<IDataSourceManagerService>.Use(a => a.UpdateDataSource(model));
            }

            return RedirectToAction("DataSourceInfo", "DataSource", new { id = result.Id });
        }

        /// <summary>
        /// Deletes the parameters first and then the data source itself; success is reported only
        /// when both service calls return exactly 1, otherwise the error text comes back even if
        /// one of the deletes took effect.
        /// </summary>
        [HttpPost]
        public ActionResult DataSourceDelete(int id)
        {
            var result = ServiceHelper<IDataSourceManagerService>.Use(s => s.DeleteDataSourceParameter(id));
            var resultDs = ServiceHelper<IDataSourceManagerService>.Use(s => s.DeleteDataSource(id));
            if (resultDs==1 && result==1)
            {
                return Json("İşlem  başarılı", JsonRequestBehavior.AllowGet);

            }
            return Json("İşlem  sırasıdna Hata oluştu.", JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult DataSourceExecute(int id)
        {
                // Always answers with the error text, whatever the id.
                return Json("İşlem  sırasıdna Hata oluştu.", JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Runs a definition straight from the editor: the query arrives URI-escaped and the
        /// parameter rows arrive as a JSON array in models, whose DefaultValue entries act as the
        /// sample arguments. Caching is switched off for this run.
        /// </summary>
        [HttpPost]
        public ActionResult ReadResultDataSource(string dataSourceQuery, string datasourceId, string dataSsourceKey ,short datasourceType, string procedureName, string models)
        {

            var viewModels = JsonConvert.DeserializeObject<List<DataSourceParameterViewModel>>(models);
            var dataSource = new DataSourceViewModel()
            {
                Key = dataSsourceKey,
                Query = Uri.UnescapeDataString(dataSourceQuery),
                DataSourceType = datasourceType,
                CacheDuraction = 0,
                Id = datasourceId.ToInt(),
                StoredProcedureName = procedureName
            };

            // NameValueCollection.Add appends rather than replaces, so two rows with the same name
            // reach the service as one key holding both values.
            var collection = new NameValueCollection();
            foreach (var model in viewModels)
            {
                collection.Add(model.Name, model.DefaultValue);
            }
            var dataSourceResult = ServiceHelper<IDataSourceManagerService>.Use(a => a.GetDataSourceResult(dataSource, collection));

            if (dataSourceResult.ResultCode == ResultCode.Success)
            {
                // A successful result is also kept in Session under "DataSourceExecute" plus the
                // id.
                Session[string.Concat("DataSourceExecute", datasourceId)] = dataSourceResult;
            }
            var resultObject = new ResultObject();
            if (dataSourceResult.ResultCode == ResultCode.Success)
            {
                // Only the first table is shown; First throws if the service reports success with
                // no tables.
                DataTable result = dataSourceResult.Results.First();
                resultObject.Data = result;
                resultObject.Message = dataSourceResult.ResultMessage;
                resultObject.ResultType = true;
                resultObject.ColumnCount = result.Columns.Count;
                resultObject.RowCount = result.Rows.Count;
                resultObject.Sql = dataSourceResult.Sql;
                // The generated sample code needs the column names and types, which is why it is
                // built from this table.
                resultObject.GeneratedCsharpCode = GeneratedSdkCode(collection, result, dataSsourceKey);
            }
            else
            {
                // On failure an empty table keeps Data non-null, and the SQL is still returned so
                // the failing statement can be inspected.
                resultObject.Data = new DataTable();
                resultObject.Message = dataSourceResult.ResultMessage;
                resultObject.ResultType = false;
                resultObject.Sql = dataSourceResult.Sql;
            }
            // Data is already a JSON string, so JsonResult writes it as a quoted JSON string
            // literal and the client has to parse the payload twice; MaxJsonLength is raised to
            // int.MaxValue so large tables are not rejected by the serializer's length limit.
            return new JsonResult { Data = JsonConvert.SerializeObject(resultObject),ContentType = "application/json",ContentEncoding = Encoding.UTF8, JsonRequestBehavior = JsonRequestBehavior.AllowGet, MaxJsonLength = int.MaxValue  };
        }


        /// <summary>
        /// Produces a C# snippet showing how to call the data source: a ViewModel class with one
        /// auto-property per result column, a NameValueCollection filled with each parameter name
        /// and the placeholder "Value", and the service call keyed by guid.
        /// </summary>
        public string GeneratedSdkCode(NameValueCollection parametersCollection, DataTable dataTable,string guid)
        {

            string serviceCall = "var result = DataSourceService.GetDataSourceResultDataTable(\"" + guid + "\", nameValueCollection);";
            var csharpCodeBuilder = new StringBuilder();
            csharpCodeBuilder.AppendLine("public class ViewModel");
            csharpCodeBuilder.AppendLine("{");
            foreach (DataColumn dc in dataTable.Columns)
            {
                // The CLR type name loses every "System." prefix, so System.Int32 becomes Int32
                // and System.Byte[] becomes Byte[]; a column Id of type Int32 gives "public Int32
                // Id { get; set; }". The extra NewLine plus AppendLine leaves a blank line after
                // each property.
                string property = "    public " + dc.DataType.ToString().Replace("System.", "") + " " + dc.ColumnName + " { get; set; }";
                property += Environment.NewLine;
                csharpCodeBuilder.AppendLine(property);
            }
            csharpCodeBuilder.Append("}");
            csharpCodeBuilder.AppendLine();
            csharpCodeBuilder.AppendLine();
            csharpCodeBuilder.AppendLine();
            csharpCodeBuilder.AppendLine("var viewModel = new ViewModel();");
            csharpCodeBuilder.AppendLine("var nameValueCollection = new NameValueCollection();");
            // Enumerating a NameValueCollection yields its keys, so each distinct parameter name
            // appears once.
            foreach (string parameterName in parametersCollection)
            {
                csharpCodeBuilder.AppendLine("nameValueCollection.Add(\"" + parameterName + "\",\"Value\");");
            }

            csharpCodeBuilder.AppendLine(serviceCall);
            return csharpCodeBuilder.ToString();
        }

        /// <summary>
        /// Creates a generated data source for list listId and returns its new id; type is matched
        /// case-sensitively against the five names below, and any other value creates nothing and
        /// returns 1.
        /// </summary>
        public int GenerateJsonObject(int listId, string type)
        {
            int result = 1;
            switch (type)
            {
                case "insert":
                    result = GenerateInsertDataSource(listId);
                    break;
                case "update":
                    result = GenerateUpdateDataSource(listId);
                    break;
                case "delete":
                    result = GenerateDeleteDataSource(listId);
                    break;
                case "select":
                    result = GenerateSelectDataSource(listId);
                    break;
                case "selectwithotfilter":
                    result = GenerateSelectWithoutFilterDataSource(listId);
                    break;

            }
            return result;
        }

        /// <summary>
        /// Generates an Insert definition for the list's table: every column except Id and
        /// ContentId becomes a Column named "Table.Field" with a "$Field$" placeholder, so field
        /// Price of table Product gives Product.Price = $Price$ and a parameter named Price.
        /// </summary>
        private int GenerateInsertDataSource(int listId)
        {

            int dataSourceId;
            var list = ServiceHelper<IListManagerService>.Use(s => s.GetListById(listId));
            var listColumns = ServiceHelper<IListManagerService>.Use(s => s.GetListColumnsByListId(listId));


            var jsondataSource =
                new InsertObject { Action = "Insert" };
            foreach (var column in listColumns)
            {
                if (column.FieldName=="Id" || column.FieldName=="ContentId")
                {
                    continue;
                }
                var c = new Column
                          {
                              Name = (list.TableName + "." + column.FieldName),
                              Value = ("$" + column.FieldName + "$")
                          };
                jsondataSource.Columns.Add(c);
            }

            jsondataSource.Lists.Add(new Liste() { Name = list.TableName });


            var json = JsonConvert.SerializeObject(jsondataSource);

            // The data source row and its parameter rows are written in one TransactionScope; if
            // anything throws before Complete, the scope is disposed uncompleted and work enlisted
            // in it is rolled back.
            using (var scope = new TransactionScope())
            {
                // Guid.ToString without a format gives the lower-case hyphenated form, unlike the
                // upper-case key set in DataSourceInfo.
                var datasource = new DataSourceViewModel()
                {
                    CacheDuraction = 0,
                    CreateDate = DateTime.Now,
                    CreatedBy = UserId,
                    DataSourceType = 0,
                    Key = Guid.NewGuid().ToString(),
                    Query = json,
                    Title = "Insert " + list.Title
                };
                var resultDataSource = ServiceHelper<IDataSourceManagerService>.Use(s => s.InsertDataSource(datasource));
                foreach (var column in jsondataSource.Columns)
                {
                    // Trimming $ from both ends of "$Price$" recovers the bare name Price; every
                    // generated parameter is an input of type code 1.
                    var parameter = new DataSourceParameterViewModel()
                                        {
                                            DataSourceId = resultDataSource.Id,
                                            Name = column.Value.Trim(new Char[] { '$' }),
                                            IsOut = false,
                                            DataType = 1
                                        };


                    ServiceHelper<IDataSourceManagerService>.Use(s => s.InsertDataSourceParameter(parameter));
                }
                dataSourceId = resultDataSource.Id;
                scope.Complete();
            }

            return dataSourceId;
        }

        /// <summary>
        /// Generates an Update definition: like insert but also skipping the audit fields
        /// CreateDate, CreateBy, UpdateDate and UpdateBy, and adding the filter Table.ContentId =
        /// $ContentId$ so the update targets rows by ContentId.
        /// </summary>
        private int GenerateUpdateDataSource(int listId)
        {

            int dataSourceId;
            var list = ServiceHelper<IListManagerService>.Use(s => s.GetListById(listId));
            var listColumns = ServiceHelper<IListManagerService>.Use(s => s.GetListColumnsByListId(listId));


            var jsondataSource =
                new UpdateObject { Action = "Update" };
            foreach (var column in listColumns)
            {
                if (column.FieldName == "Id" || column.FieldName == "ContentId" || column.FieldName == "CreateDate" 
                    || column.FieldName == "CreateBy" || column.FieldName == "UpdateDate" || column.FieldName == "UpdateBy")
                {
                    continue;
                }
                var c = new Column
                {
                    Name = (list.TableName + "." + column.FieldName),
                    Value = ("$" + column.FieldName + "$")
                };
                jsondataSource.Columns.Add(c);
            }
            jsondataSource.Filters.Add(new Filter()
            {
                Column = list.TableName + ".ContentId",
                Criteria = "=",
                Value = "$ContentId$"
            });
 

            jsondataSource.Lists.Add(new Liste() { Name = list.TableName });


            var json = JsonConvert.SerializeObject(jsondataSource);
            // Parameters are gathered as pairs of the qualified column and the bare name;
            // ContentId arrives only through the filter because it is excluded from the columns.
            var parameterList=new HashSet<NameValue>();

            foreach (var column in jsondataSource.Columns)
            {
                parameterList.Add(new NameValue(column.Name, column.Value.Trim(new Char[] { '$' })));
            }
            foreach (var filter in jsondataSource.Filters)
            {
                // Filter.Value is typed object, hence ToString before trimming the $ signs.
                parameterList.Add(new NameValue(filter.Column, filter.Value.ToString().Trim(new Char[] { '$' })));
            }

            using (var scope = new TransactionScope())
            {
                var datasource = new DataSourceViewModel()
                {
                    CacheDuraction = 0,
                    CreateDate = DateTime.Now,
                    CreatedBy = UserId,
                    DataSourceType = 0,
                    Key = Guid.NewGuid().ToString(),
                    Query = json,
                    Title = "Update " + list.Title
                };
                var resultDataSource = ServiceHelper<IDataSourceManagerService>.Use(s => s.InsertDataSource(datasource));
                foreach (var parameter in parameterList)
                {

                    // Each parameter is named by the bare field name held in the pair's Value.
                    var parameterDataSource = new DataSourceParameterViewModel()
                                        {
                                            DataSourceId = resultDataSource.Id,
                                            Name = parameter.Value.ToString(),
                                            IsOut = false,
                                            DataType = 1
                                        };


                    ServiceHelper<IDataSourceManagerService>.Use(s => s.InsertDataSourceParameter(parameterDataSource));
                }
                dataSourceId = resultDataSource.Id;
                scope.Complete();
            }

            return dataSourceId;
        }

        /// <summary>
        /// Generates a Delete definition holding only the list's table and the ContentId filter, so
        /// it yields the single parameter ContentId.
        /// </summary>
        private int GenerateDeleteDataSource(int listId)
        {

            int dataSourceId;
            var list = ServiceHelper<IListManagerService>.Use(s => s.GetListById(listId));
            var jsondataSource =
                new DeleteObject { Action = "Delete" };



            jsondataSource.Filters.Add(new Filter()
            {
                Column = list.TableName + ".ContentId",
                Criteria = "=",
                Value = "$ContentId$"
            });


            jsondataSource.Lists.Add(new Liste() { Name = list.TableName });


            var json = JsonConvert.SerializeObject(jsondataSource);
            var parameterList = new HashSet<NameValue>();



            foreach (var filter in jsondataSource.Filters)
            {
                parameterList.Add(new NameValue(filter.Column, filter.Value.ToString().Trim(new Char[] { '$' })));
            }

            using (var scope = new TransactionScope())
            {
                var datasource = new DataSourceViewModel()
                {
                    CacheDuraction = 0,
                    CreateDate = DateTime.Now,
                    CreatedBy = UserId,
                    DataSourceType = 0,
                    Key = Guid.NewGuid().ToString(),
                    Query = json,
                    Title = "Delete " + list.Title
                };
                var resultDataSource = ServiceHelper<IDataSourceManagerService>.Use(s => s.InsertDataSource(datasource));
                foreach (var parameter in parameterList)
                {

                    // Value was already trimmed when the pair was built, so this second Trim
                    // leaves it unchanged.
                    var parameterDataSource = new DataSourceParameterViewModel()
                    {
                        DataSourceId = resultDataSource.Id,
                        Name = parameter.Value.ToString().Trim(new Char[] { '$' }),
                        IsOut = false,
                        DataType = 1
                    };


                    ServiceHelper<IDataSourceManagerService>.Use(s => s.InsertDataSourceParameter(parameterDataSource));
                }
                dataSourceId = resultDataSource.Id;
                scope.Complete();
            }

            return dataSourceId;
        }


        /// <summary>
        /// Generates a Select that reads every column of the list's table, each aliased to its
        /// field name, from the table marked with JoinType From and filtered by ContentId =
        /// $ContentId$.
        /// </summary>
        private int GenerateSelectDataSource(int listId)
        {

            int dataSourceId;
            var list = ServiceHelper<IListManagerService>.Use(s => s.GetListById(listId));
            var listColumns = ServiceHelper<IListManagerService>.Use(s => s.GetListColumnsByListId(listId));


            var jsondataSource =
                new SelectObject { Action = "Select" };
            // SelectObject's constructor leaves Filters null, so the list must be created before
            // the filter is added.
            jsondataSource.Filters=new List<Filter>();
            jsondataSource.Filters.Add(new Filter()
            {
                Column = list.TableName + ".ContentId",
                Criteria = "=",
                Value = "$ContentId$"
            });

            jsondataSource.Lists.Add(new ListSelect() { Name = list.TableName , JoinType="From" });
            foreach (var column in listColumns)
            {
                var c = new SelectColumn()
                {
                    Name = (list.TableName + "." + column.FieldName),
                    As = (column.FieldName)
                };
                jsondataSource.Columns.Add(c);
            }


            // Select definitions are stored as indented JSON, unlike the insert, update and delete
            // ones.
            var json = JsonConvert.SerializeObject(jsondataSource, Formatting.Indented);
            var parameterList = new HashSet<NameValue>();



            foreach (var filter in jsondataSource.Filters)
            {
                parameterList.Add(new NameValue(filter.Column, filter.Value.ToString().Trim(new Char[] { '$' })));
            }

            using (var scope = new TransactionScope())
            {
                var datasource = new DataSourceViewModel()
                {
                    CacheDuraction = 0,
                    CreateDate = DateTime.Now,
                    CreatedBy = UserId,
                    DataSourceType = 0,
                    Key = Guid.NewGuid().ToString(),
                    Query = json,
                    Title = "Select " + list.Title
                };
                var resultDataSource = ServiceHelper<IDataSourceManagerService>.Use(s => s.InsertDataSource(datasource));
                foreach (var parameter in parameterList)
                {

                    var parameterDataSource = new DataSourceParameterViewModel()
                    {
                        DataSourceId = resultDataSource.Id,
                        Name = parameter.Value.ToString().Trim(new Char[] { '$' }),
                        IsOut = false,
                        DataType = 1
                    };


                    ServiceHelper<IDataSourceManagerService>.Use(s => s.InsertDataSourceParameter(parameterDataSource));
                }
                dataSourceId = resultDataSource.Id;
                scope.Complete();
            }

            return dataSourceId;
        }

        /// <summary>
        /// Same select without any filter, so it defines no parameters and writes only the data
        /// source row.
        /// </summary>
        private int GenerateSelectWithoutFilterDataSource(int listId)
        {

            int dataSourceId;
            var list = ServiceHelper<IListManagerService>.Use(s => s.GetListById(listId));
            var listColumns = ServiceHelper<IListManagerService>.Use(s => s.GetListColumnsByListId(listId));


            var jsondataSource =
                new SelectWithOutFilterObject { Action = "Select" };
            

            jsondataSource.Lists.Add(new ListSelect() { Name = list.TableName, JoinType = "From" });
            foreach (var column in listColumns)
            {
                var c = new SelectColumn()
                {
                    Name = (list.TableName + "." + column.FieldName),
                    As = (column.FieldName)
                };
                jsondataSource.Columns.Add(c);
            }


            var json = JsonConvert.SerializeObject(jsondataSource, Formatting.Indented);


            using (var scope = new TransactionScope())
            {
                var datasource = new DataSourceViewModel()
                {
                    CacheDuraction = 0,
                    CreateDate = DateTime.Now,
                    CreatedBy = UserId,
                    DataSourceType = 0,
                    Key = Guid.NewGuid().ToString(),
                    Query = json,
                    Title = "Select " + list.Title
                };
                var resultDataSource = ServiceHelper<IDataSourceManagerService>.Use(s => s.InsertDataSource(datasource));
                dataSourceId = resultDataSource.Id;
                scope.Complete();
            }

            return dataSourceId;
        }

        /// <summary>
        /// Lists stored procedures for a dropdown with each name as both text and value; the named
        /// diagram-support procedures are dropped by exact, case-sensitive match, which is what All
        /// with != amounts to.
        /// </summary>
        public ActionResult StoreProdures([DataSourceRequest] DataSourceRequest request)
        {
            var ignoreProcedures = new List<string>()
                {
                    "sp_upgraddiagrams",
                    "sp_helpdiagrams",
                    "sp_helpdiagramdefinition",
                    "sp_creatediagram",
                    "sp_renamediagram",
                    "sp_alterdiagram",
                    "sp_dropdiagram"
                };


            var resultList = ServiceHelper<IDataSourceManagerService>.Use(s => s.GetProcedures())
                .Where(s => ignoreProcedures.All(i => i != s))
                .Select(i => new SelectListItem()
                                 {Text = i, Value = i});
            return Json(resultList, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Insert or update column entry: the qualified column name and the $placeholder$ its value
        /// comes from.
        /// </summary>
        public class Column
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }
       /// <summary>
       /// JSON shape of a Delete definition; the constructor creates both lists so callers can add
       /// to them directly.
       /// </summary>
       public  class DeleteObject
        {
            public DeleteObject()
            {
                Lists = new List<Liste>();
                Filters=new List<Filter>();
            }
            public string Action { get; set; }
            public List<Liste> Lists { get; set; }
            public List<Filter> Filters { get; set; }
        }

        /// <summary>
        /// One condition of a definition: column, comparison and value; Value is object, so callers
        /// use ToString to read a placeholder.
        /// </summary>
        public class Filter
        {
            public string Column { get; set; }
            public string Criteria { get; set; }
            public object Value { get; set; }
        }
    /// <summary>
    /// JSON shape of an Insert definition, which has no filters.
    /// </summary>
    public  class InsertObject
        {
            public InsertObject()
            {
                Columns=new List<Column>();

                Lists = new List<Liste>(); 
            }
            public string Action { get; set; }
            public List<Column> Columns { get; set; }

            public List<Liste> Lists { get; set; }
        }

        /// <summary>
        /// Table entry of a select; JoinType is set to From for the table generated here.
        /// </summary>
        public class ListSelect
        {
            public string Name { get; set; }
            public string JoinType { get; set; }

        }
        /// <summary>
        /// Table entry for insert, update and delete definitions, holding only the table name.
        /// </summary>
        public class Liste
        {
            public string Name { get; set; }
        }

        /// <summary>
        /// Select column: the qualified name and the alias it is returned under.
        /// </summary>
        public class SelectColumn
        {
            public string Name { get; set; }
            public string As { get; set; }
        }
        /// <summary>
        /// JSON shape of a filtered Select; unlike the others its constructor does not create
        /// Filters.
        /// </summary>
        public  class SelectObject
        {
            public SelectObject()
            {
                Columns = new List<SelectColumn>();

                Lists = new List<ListSelect>(); 
            }
            public string Action { get; set; }
            public List<SelectColumn> Columns { get; set; }

            public List<ListSelect> Lists { get; set; }
            public List<Filter> Filters { get; set; }

        }
        /// <summary>
        /// JSON shape of an unfiltered Select; it has no Filters property, so its serialized form
        /// carries no filter key.
        /// </summary>
        public class SelectWithOutFilterObject
        {
            public SelectWithOutFilterObject()
            {
                Columns = new List<SelectColumn>();

                Lists = new List<ListSelect>();
            }
            public string Action { get; set; }
            public List<SelectColumn> Columns { get; set; }

            public List<ListSelect> Lists { get; set; }

        }
        /// <summary>
        /// JSON shape of an Update definition: columns to set, the table, and the filters choosing
        /// the rows.
        /// </summary>
        public  class UpdateObject
        {
            public UpdateObject()
            {
                Columns = new List<Column>();

                Lists = new List<Liste>();
                Filters = new List<Filter>();
            }
            public string Action { get; set; }
            public List<Column> Columns {get;set;}

            public List<Liste> Lists { get; set; }
            public List<Filter> Filters { get; set; }
        }

        /// <summary>
        /// Payload returned by ReadResultDataSource; ResultType is true on success, and the counts
        /// and generated code are filled only then.
        /// </summary>
        public class ResultObject
        {
            public bool ResultType { get; set; }
            public DataTable Data { get; set; }
            public string Message { get; set; }
            public int ColumnCount { get; set; }
            public int RowCount { get; set; }
            public string Sql { get; set; }
            public string GeneratedCsharpCode { get; set; }
        }
    }
}
