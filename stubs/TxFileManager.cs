// Stand-in for ChinhDo.Transactions (TxFileManager), which no registry here serves: only CreateDirectory and
// DeleteDirectory. Inside an ambient transaction each enlists in it and, when the transaction doesn't complete,
// removes the folder it created or puts back the folder it deleted (from a copy kept until the transaction ends).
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

        public void DeleteDirectory(string path)
        {
            if (Transaction.Current != null && Directory.Exists(path))
                Transaction.Current.EnlistVolatile(new DeletedDirectory(path), EnlistmentOptions.None);
            Directory.Delete(path, true);
        }

        private static void Copy(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            foreach (var directory in Directory.GetDirectories(source))
                Copy(directory, Path.Combine(target, Path.GetFileName(directory)));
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

        /// <summary>Puts the deleted folder back from its copy when the transaction rolls back; the copy goes either way.</summary>
        private class DeletedDirectory : IEnlistmentNotification
        {
            private readonly string path;
            private readonly string copy = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            public DeletedDirectory(string path)
            {
                this.path = path;
                Copy(path, copy);
            }

            public void Prepare(PreparingEnlistment preparingEnlistment)
            {
                preparingEnlistment.Prepared();
            }

            public void Commit(Enlistment enlistment)
            {
                Directory.Delete(copy, true);
                enlistment.Done();
            }

            public void Rollback(Enlistment enlistment)
            {
                Copy(copy, path);
                Directory.Delete(copy, true);
                enlistment.Done();
            }

            public void InDoubt(Enlistment enlistment)
            {
                enlistment.Done();
            }
        }
    }
}
