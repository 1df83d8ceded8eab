using System;
using Humanizer;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model
{
    /// <summary>
    /// Abstract type to be inherited by objects that can be described by the Uinta schema.
    /// </summary>
    public abstract record UintaObject : IUintaObject
    {
        /// <summary>
        /// Indicates whether this object has been disposed. If disposed, no further updated events will be fired.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Reference to the data storage that tracks this object.
        /// </summary>
        private ICachedDataStorage? storage;

        /// <summary>
        /// Event manager for keeping track of all event handlers.
        /// </summary>
        private readonly UintaObjectEventManager eventManager;

        /// <summary>
        /// Underlying ID field.
        /// </summary>
        private string id;

        /// <summary>
        /// Kind of entity this object describes; fixed at construction and checked by Update before
        /// any entity is applied.
        /// </summary>
        private readonly UintaDataType entityType;

        /// <summary>
        /// Storage is set before Update so the object is already tied to storage when OnUpdate runs
        /// and IsActive is checked.
        /// </summary>
        internal UintaObject(UintaEntityBase entity, ICachedDataStorage storage)
            : this(entity.EntityType, entity.Id)
        {
            Storage = storage;
            Update(entity, storage);
        }

        /// <summary>
        /// A null id gets a freshly generated one, so every object has an Id from construction on.
        /// </summary>
        protected UintaObject(UintaDataType entityType, string? id = null)
        {
            this.entityType = entityType;
            ObjectId = id ?? UintaId.New();
            EventManager = new UintaObjectEventManager();
        }

        /// <summary>
        /// Indicates if this object is active by determining if this object is tracked by data storage and all
        /// required referenced objects are also active.
        /// </summary>
        [JsonIgnore]
        public bool IsActive
        {
            // Inactive when disposed, when no storage is set, or when storage does not track this
            // object; only then are related objects consulted.
            get
            {
                if (!IsDisposed)
                {
                    if (Storage?.IsTracked(this) ?? false)
                    {
                        return AllExistingRelatedObjectsAreActive;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Indicates if this object is disposed.
        /// </summary>
        [JsonIgnore]
        public bool IsDisposed
        {
            get => isDisposed;
            private set => isDisposed = value;
        }


        [JsonIgnore]
        internal ICachedDataStorage? Storage
        {
            get => storage;
            set => storage = value;
        }

        internal abstract bool AllExistingRelatedObjectsAreActive { get; }

        /// <summary>
        /// Manager for storing and invoking registered event handlers to this object.
        /// </summary>
        internal UintaObjectEventManager EventManager
        {
            get => eventManager;
            init => eventManager = value;
        }

        /// <summary>
        /// Private setter so only Copy and SetId can change the Id after construction.
        /// </summary>
        private string ObjectId { get => id; set => id = value; }

        public string Id => ObjectId;

        internal abstract bool OnUpdate(UintaEntityBase entity, ICachedDataStorage storage);

        /// <summary>
        /// Fixed to the base type here; each derived record overrides it with its own type.
        /// </summary>
        protected virtual Type EqualityContract => typeof(UintaObject);

        public UintaDataType EntityType => entityType;

        /// <summary>
        /// Hashes by Id alone, so two objects with the same Id share a hash code whatever their
        /// other values.
        /// </summary>
        public override int GetHashCode() => Id.GetHashCode();

        /// <summary>
        /// A copy gets its own event manager, is not disposed and has no storage, so it raises no
        /// events until it is updated from storage again.
        /// </summary>
        public static T Copy<T>(T toCopy, string? newId = null) where T : UintaObject
        {
            // The with expression copies every field, so EventManager must be replaced here or the
            // copy would share the original's handlers.
            var copy = (T)((UintaObject)toCopy with { EventManager = new() });
            copy.ObjectId = newId ?? toCopy.Id;
            copy.IsDisposed = false;
            copy.Storage = null;
            // OnCopy runs on the original with the finished copy, so derived types can adjust the
            // copy after Id and state are reset.
            return (T)toCopy.OnCopy(copy);
        }

        protected virtual UintaObject OnCopy(UintaObject copy) => copy;

        /// <summary>
        /// Removes listeners and releases the reference to storage. Once disposed, no events will be fired.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Occurs when this object is updated within data storage.
        /// </summary>
        public event EventHandler? Updated
        {
            add => EventManager.Add(value!, this);

            remove => EventManager.Remove(value!, this);
        }

        /// <summary>
        /// Handlers get one last Updated event when the object is first disposed; later calls only
        /// clear storage and handlers again.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!IsDisposed)
                {
                    IsDisposed = true;

                    // fire the event to indicate that this item is no longer available
                    EventManager.Invoke(this);
                }
                Storage = null;
                // Handlers are removed after the final invoke so they still receive the disposal
                // notice.
                EventManager.Remove(this);
            }
        }

        /// <summary>
        /// Updates this object with deserialized values. Only <paramref name="entity"/> that have the same
        /// <see cref="UintaEntityBase.Id"/> and <see cref="UintaEntityBase.EntityType"/> values as this object can
        /// be applied. This must be overriden in inherited objects. Failure to do so will result in no updates
        /// applied after this object is initially created.
        /// </summary>
        /// <param name="entity">The entity containing the data to be inflated into this object.</param>
        /// <param name="storage">A reference to storage at the time of this update.</param>
        /// <exception cref="InvalidOperationException">
        /// <paramref name="entity"/>'s <see cref="UintaEntityBase.Id"/> is not the same as this object's
        /// <see cref="UintaEntityBase.Id"/>
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// <paramref name="entity"/>'s <see cref="UintaEntityBase.EntityType"/> is not the same as this object's
        /// <see cref="UintaEntityBase.EntityType"/>
        /// </exception>
        internal void Update(UintaEntityBase entity, ICachedDataStorage storage)
        {
            // Mismatched Id or type throws even on a disposed object; the disposed check comes
            // after.
            if (Id != entity.Id || EntityType != entity.EntityType)
            {
                throw new InvalidOperationException($"Cannot update {EntityType}:{Id} with {entity.EntityType}:{entity.Id}");
            }

            if (IsDisposed)
            {
                return;
            }

            Storage = storage;
            // Storage is replaced before OnUpdate so derived types resolve related objects against
            // the current storage.
            var wasUpdated = OnUpdate(entity, storage);
            if (!wasUpdated)
            {
                return;
            }

            // Inactive objects swallow the event; the debug log is only written when someone was
            // listening.
            if (IsActive)
            {
                EventManager.Invoke(this);
            }
            else
            {
                if (EventManager.HandlerCount > 0)
                {
                    storage.Logger.LogDebug($"Updated event for {EntityType} will not be raised because it is inactive");
                }
            }

        }

        /// <summary>
        /// Setting the same Id is a no-op and raises no event.
        /// </summary>
        internal void SetId(string id)
        {
            if (id == ObjectId)
            {
                return;
            }

            var previous = ObjectId;
            ObjectId = id;
            OnIdChanged(previous, id);
        }

        /// <summary>
        /// By default an Id change raises Updated even when the object is inactive.
        /// </summary>
        protected virtual void OnIdChanged(string previous, string id) => EventManager.Invoke(this);

        /// <summary>
        /// Serializes this instance into a JSON string.
        /// </summary>
        /// <remarks>
        /// This has nothing to do with data storage. This is to produce a JSON string encoding of this object.
        /// </remarks>
        /// <returns>The JSON encoded string.</returns>
        public string Serialize()
            => JsonConvert.SerializeObject(GetSerializationObject(), ProjectTemplate.SerializerSettings);

        /// <summary>
        /// Gets the object used when serializing this instance.
        /// </summary>
        protected virtual object GetSerializationObject() => this;
    }
}
