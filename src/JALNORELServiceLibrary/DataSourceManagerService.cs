using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using JALNOREL.Common.Models.ViewModels;
using JALNOREL.Common.Runtime.Dependency;
using Mcms.Sdk;

namespace JALNORELServiceLibrary
{
    [Dependency(typeof(IDataSourceManagerService), ComponentLifeStyle.Singleton)]
    public class DataSourceManagerService : IDataSourceManagerService
    {
        public string GenerateSql(int key)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<DataSourceViewModel> GetListByCriteria(Func<DataSourceViewModel, bool> predicate)
        {
            throw new NotImplementedException();
        }

        public List<DataSourceParameterViewModel> GetDataSourceParameterByDataSourceId(int dataSourceId)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<DataTypeViewModel> GetDataTypes()
        {
            return Database.Query<DataTypeViewModel>("SELECT DataType, DataTypeName FROM DataType ORDER BY DataType");
        }

        public DataSourceParameterViewModel UpdateDataSourceParameter(DataSourceParameterViewModel parameter)
        {
            throw new NotImplementedException();
        }

        public int DeleteDataSourceParameter(int dataSourceId)
        {
            throw new NotImplementedException();
        }

        public DataSourceParameterViewModel InsertDataSourceParameter(DataSourceParameterViewModel parameter)
        {
            throw new NotImplementedException();
        }

        public List<DataSourceParameterViewModel> GetProcedureParameters(string procedureName)
        {
            throw new NotImplementedException();
        }

        public DataSourceViewModel GetDataSourceById(int id)
        {
            throw new NotImplementedException();
        }

        public DataSourceViewModel InsertDataSource(DataSourceViewModel dataSource)
        {
            throw new NotImplementedException();
        }

        public DataSourceViewModel UpdateDataSource(DataSourceViewModel dataSource)
        {
            throw new NotImplementedException();
        }

        public int DeleteDataSource(int id)
        {
            throw new NotImplementedException();
        }

        public MDataSourceResult GetDataSourceResult(DataSourceViewModel dataSource, NameValueCollection parameters)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<string> GetProcedures()
        {
            throw new NotImplementedException();
        }
    }
}
