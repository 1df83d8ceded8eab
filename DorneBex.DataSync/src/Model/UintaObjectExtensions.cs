using System.Threading.Tasks;
using DorneBex.DataSync.Model.Helpers;

namespace DorneBex.DataSync.Model
{

    public static class UintaObjectExtensions
    {
        /// <summary>
        /// By default the copy gets a new Id; pass false to keep the original's Id.
        /// </summary>
        public static T Copy<T>(this T uintaObject, bool newId = true) where T : UintaObject
        {
            return UintaObject.Copy(uintaObject, newId ? UintaId.New() : null);
        }

        /// <summary>
        /// A null newId keeps the original's Id.
        /// </summary>
        public static T Copy<T>(this T uintaObject, string? newId) where T : UintaObject
        {
            return UintaObject.Copy(uintaObject, newId);
        }

        /// <summary>
        /// Checks to see if this object's ID already exists in <paramref name="storage"/>.
        /// </summary>
        /// <param name="uintaObject">The object whose ID to check.</param>
        /// <param name="storage">The data storage to check in.</param>
        /// <returns>True if this object's ID already exists in <paramref name="storage"/>, false otherwise.</returns>
        public static Task<bool> IdExistsInStorage(this UintaObject uintaObject, IDataStorage storage)
            => storage.Exists(uintaObject.EntityType, uintaObject.Id);
    }
}
