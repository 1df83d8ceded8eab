/*
 * Base for a schema-versioned database: subclasses supply storage and version bookkeeping, and
 * this class drives open, close, disposal and upgrades. Update plans an ordered path of schema
 * updates from the current version. It applies each update by loading its queries, running its
 * optional finalizer and recording its target version, and stops at a requested version or at the
 * path's end. A failed upgrade disposes the database and throws SchemaUpdateException wrapping the
 * cause.
 */
using System;
using System.Collections.Generic;
using DorneBex.Data.Exceptions;
using DorneBex.Data.Schema;

namespace DorneBex.Data
{
    public abstract class Database : IDisposable
    {
        #region Abstract Methods
        public abstract void Compact();
        public abstract void ExecuteInTransaction(Action action);
        public abstract SchemaVersion GetProvisionedSchemaVersion();
        public abstract SchemaVersion GetSchemaVersion();
        public abstract bool HasTable(string tableName);
        public abstract void LoadSchema(IList<string> schemaSqlQueries);
        public abstract void SetProvisionedSchemaVersion(SchemaVersion schemaVersion);

        protected abstract void CloseDatabase();
        protected abstract SchemaUpdateList GetAvailableUpdates();
        protected abstract void OpenDatabase();
        protected abstract void SetSchemaVersion(SchemaVersion schemaVersion);
        #endregion

        public virtual IKeyValueStore KeyValueStore { get; protected set; }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool CanUpdate()
        {
            // True when at least one update is reachable from the current version; GetUpdatePath
            // covers the null cases.
            return this.GetUpdatePath().Count > 0;
        }

        public virtual void Close()
        {
            this.CloseDatabase();
            this.RaiseClosed();
        }

        public event EventHandler Closed;

        public ProjectVersionInfo GetProjectVersionInfo()
        {
            return new ProjectVersionInfo
            {
                ProjectVersion = this.GetSchemaVersion(),
                ProvisionedVersion = this.GetProvisionedSchemaVersion()
            };
        }

        public void Open()
        {
            this.OpenDatabase();
            this.RaiseOpened();
        }

        public event EventHandler Opened;

        public event EventHandler<EventArgs> RecordDeleted;

        public event EventHandler<EventArgs> RecordUpdated;

        public void Update(SchemaVersion maxVersionToUpdateTo)
        {
            this.UpdateSchema(maxVersionToUpdateTo);
        }

        public void Update()
        {
            // A null limit makes UpdateSchema run the path through to its last update.
            this.UpdateSchema((SchemaVersion)null);
        }

        public event EventHandler<EventArgs> UpgradeCompleted;

        protected virtual void Dispose(bool disposing)
        {
            // Only the Dispose() path releases resources; with disposing false nothing is touched.
            if (!disposing)
            {
                return;
            }

            // The store is disposed before Close, and Close still raises Closed, so Closed
            // handlers run after the store is disposed.
            this.KeyValueStore.TryDispose();
            this.Close();
        }

        private IList<SchemaUpdate> GetUpdatePath()
        {
            SchemaVersion currentVersion = this.GetSchemaVersion();
            // A database with no recorded version is planned as if it were at version 1.0.
            if (currentVersion == null)
            {
                currentVersion = new SchemaVersion(1, 0);
            }

            SchemaUpdateList availableUpdates = this.GetAvailableUpdates();
            // No update list means an empty path, which makes CanUpdate false.
            if (availableUpdates == null)
            {
                return new List<SchemaUpdate>();
            }

            return availableUpdates.GetUpdatePath(currentVersion);
        }

        private void RaiseClosed()
        {
            this.Closed?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseOpened()
        {
            this.Opened?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void RaiseRecordDeleted()
        {
            this.RecordDeleted?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void RaiseRecordUpdated()
        {
            this.RecordUpdated?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void RaiseUpgradeCompleted()
        {
            this.UpgradeCompleted?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void UpdateSchema(SchemaUpdate update)
        {
            // The order matters: the version is recorded only after the schema loads and the
            // finalizer, if any, succeeds, so a throw leaves the previous version recorded.
            IList<string> schema = update.GetSchema();
            this.LoadSchema(schema);

            var finalizer = update.GetPostSchemaUpdateFinalizer();
            finalizer?.FinalizeSchemaUpdate(this);

            this.SetSchemaVersion(update.PostUpdateVersion);
        }

        private void UpdateSchema(SchemaVersion maxVersionToUpdateTo)
        {
            IList<SchemaUpdate> updatePath = this.GetUpdatePath();
            if (maxVersionToUpdateTo == null)
            {
                maxVersionToUpdateTo = updatePath[updatePath.Count - 1].PostUpdateVersion;
            }

            try
            {
                foreach (SchemaUpdate update in updatePath)
                {
                    this.UpdateSchema(update);
                    // Example: for a path 1.0→1.1, 1.1→1.2, 1.2→2.0 and a limit of 1.2, the first
                    // two updates run; a limit that matches no step lets every update run.
                    if (update.PostUpdateVersion == maxVersionToUpdateTo)
                    {
                        break;
                    }
                }

                // The event is invoked directly, so an override of RaiseUpgradeCompleted is not
                // called on this path.
                this.UpgradeCompleted?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Disposal closes the database and raises Closed before the wrapped exception
                // reaches the caller.
                this.Dispose();
                string message = "The update failed.";
                throw new SchemaUpdateException(message, ex);
            }
        }
    }
}
