// Stand-in for ChinhDo.Transactions (TxFileManager), which no registry here serves: only CreateDirectory,
// done at once on the file system, with no enlistment in the ambient transaction.
using System.IO;

namespace ChinhDo.Transactions
{
    public class TxFileManager
    {
        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }
    }
}
