// Stand-in for ChinhDo.Transactions (TxFileManager), which no registry here serves: only CreateDirectory. Inside an
// ambient transaction it enlists in it and removes the folder it created when the transaction doesn't complete.
using System.IO;
using System.Transactions;

namespace ChinhDo.Transactions
{
    public class TxFileManager
    {
        public void CreateDirectory(string path)
        {
            if (Transaction.Current != null && !Directory.Exists(path))
                Transaction.Current.EnlistVolatile(new CreatedDirectory(path), EnlistmentOptions.None);
            Directory.CreateDirectory(path);
        }

        /// <summary>Removes the created folder, with what was put in it, when the transaction rolls back.</summary>
        private class CreatedDirectory : IEnlistmentNotification
        {
            private readonly string path;

            public CreatedDirectory(string path)
            {
                this.path = path;
            }

            public void Prepare(PreparingEnlistment preparingEnlistment)
            {
                preparingEnlistment.Prepared();
            }

            public void Commit(Enlistment enlistment)
            {
                enlistment.Done();
            }

            public void Rollback(Enlistment enlistment)
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                enlistment.Done();
            }

            public void InDoubt(Enlistment enlistment)
            {
                enlistment.Done();
            }
        }
    }
}
