/*
 * Exposes car existence checks, car create, update, reload and delete calls, and lock or enable
 * switches for cars, maps, zones, edges and nodes. Existence checks read CarById under the read
 * lock; the other car calls forward to Access and return its count. Every switch funnels into
 * ChangeResourceStateAsync, which rejects calls made under the core lock, drops blank and repeated
 * keys, and starts ExecuteResourceStateAsync only when at least one key remains.
 */
using WELBEZO.Data.Services.Runtime.Interfaces;

namespace WELBEZO.Core.Services
{
    public partial class CoreService
    {
        /// <summary>
        /// Only the Id is checked against CarById, so a model whose code or serial number matches
        /// an existing car but whose Id differs reports false.
        /// </summary>
        public bool CarAny(WELBEZO.Data.Models.Data.Car model) => ReadLock((DataService, model.Id),
            static state => state.DataService.CarById.ContainsKey(state.Id));
        public bool CarAny(WELBEZO.Data.Dtos.Data.CarDto dto) => ReadLock((DataService, dto.Id),
            static state => state.DataService.CarById.ContainsKey(state.Id));
        /// <summary>
        /// The internal add, update, reload and delete overloads take no lock here and pass
        /// straight through to Access, returning whatever count it gives.
        /// </summary>
        internal int CarAdd(WELBEZO.Data.Models.Data.Car model) => Access.CarAdd(model);
        internal int CarAdd(List<WELBEZO.Data.Models.Data.Car> models) => Access.CarAdd(models);
        internal int CarAdd(WELBEZO.Data.Dtos.Data.CarDto dto) => Access.CarAdd(dto);
        internal int CarAdd(List<WELBEZO.Data.Dtos.Data.CarDto> dtos) => Access.CarAdd(dtos);
        internal int CarUpdate(WELBEZO.Data.Models.Data.Car model) => Access.CarUpdate(model);
        internal int CarUpdate(List<WELBEZO.Data.Models.Data.Car> models) => Access.CarUpdate(models);
        internal int CarUpdate(WELBEZO.Data.Dtos.Data.CarDto dto) => Access.CarUpdate(dto);
        internal int CarUpdate(List<WELBEZO.Data.Dtos.Data.CarDto> dtos) => Access.CarUpdate(dtos);
        internal int CarAddOrUpdate(WELBEZO.Data.Models.Data.Car model) => Access.CarAddOrUpdate(model);
        internal int CarAddOrUpdate(List<WELBEZO.Data.Models.Data.Car> models) => Access.CarAddOrUpdate(models);
        internal int CarAddOrUpdate(WELBEZO.Data.Dtos.Data.CarDto dto) => Access.CarAddOrUpdate(dto);
        internal int CarAddOrUpdate(List<WELBEZO.Data.Dtos.Data.CarDto> dtos) => Access.CarAddOrUpdate(dtos);
        internal int CarReload(WELBEZO.Data.Models.Data.Car model) => Access.CarReload(model);
        internal int CarDelete(string keyValue) => Access.CarDelete(keyValue);
        internal int CarDelete(List<string> keyValues) => Access.CarDelete(keyValues);
        /// <summary>
        /// lockState true targets the lock flag and false the enable flag; value is the new setting
        /// for every listed key.
        /// </summary>
        public Task<int> SetCarLockAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default)
            => ChangeResourceStateAsync(ResourceKind.Car, lockState: true, keyValues, value, cancellationToken);
        public Task<int> SetCarEnableAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default)
            => ChangeResourceStateAsync(ResourceKind.Car, lockState: false, keyValues, value, cancellationToken);
        public Task<int> SetMapLockAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default)
            => ChangeResourceStateAsync(ResourceKind.Map, lockState: true, keyValues, value, cancellationToken);
        public Task<int> SetMapEnableAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default)
            => ChangeResourceStateAsync(ResourceKind.Map, lockState: false, keyValues, value, cancellationToken);
        public Task<int> SetZoneLockAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default)
            => ChangeResourceStateAsync(ResourceKind.Zone, lockState: true, keyValues, value, cancellationToken);
        public Task<int> SetZoneEnableAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default)
            => ChangeResourceStateAsync(ResourceKind.Zone, lockState: false, keyValues, value, cancellationToken);
        public Task<int> SetEdgeLockAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default)
            => ChangeResourceStateAsync(ResourceKind.Edge, lockState: true, keyValues, value, cancellationToken);
        public Task<int> SetEdgeEnableAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default)
            => ChangeResourceStateAsync(ResourceKind.Edge, lockState: false, keyValues, value, cancellationToken);
        public Task<int> SetNodeLockAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default)
            => ChangeResourceStateAsync(ResourceKind.Node, lockState: true, keyValues, value, cancellationToken);
        public Task<int> SetNodeEnableAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default)
            => ChangeResourceStateAsync(ResourceKind.Node, lockState: false, keyValues, value, cancellationToken);
        private Task<int> ChangeResourceStateAsync(ResourceKind kind, bool lockState, List<string> keys,
            bool value, CancellationToken token)
        {
            // Checks run in this order: calling from inside the core lock throws
            // InvalidOperationException, a null list throws ArgumentNullException, then a
            // cancelled token throws before any key is examined.
            EnsureAsyncOperationAllowed();

            ArgumentNullException.ThrowIfNull(keys);
            token.ThrowIfCancellationRequested();
            // The collection expression builds a new list, leaving the caller's list untouched;
            // comparison is ordinal, so "car1" and "CAR1" stay separate. Example: ["A", " ", "A",
            // "B"] becomes ["A", "B"].
            keys = [.. keys
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.Ordinal)];
            // When no key survives filtering, a completed task holding 0 is returned and no
            // resource work starts.
            return keys.Count == 0
                ? Task.FromResult(0)
                : ExecuteResourceStateAsync(kind, lockState, keys, value, token);
        }
    }
}
