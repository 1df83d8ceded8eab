/*
 * Three slots, each holding an identifier and a visibility, are kept in memory. Load fills them
 * from the active map's storage, and the Change methods write them back one setting at a time.
 * Each load and each change ends by raising SelectedIdChanged. Load runs fire-and-forget from the
 * constructor and again on every ActiveMapChanged, so the slots can be empty until it finishes.
 * The value for a plot is read from the cached storage by the identifier's name.
 */
using AsyncAwaitBestPractices;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;

namespace ELBELIA.Alta.Map;

/// <summary>
/// The up to three identifiers shown for each plot of the active map. The choice is kept in the
/// map's settings ("Id__1".."Id__3", "Id__2Visible", "Id__3Visible") and read again whenever another
/// map becomes active; the screens fill in a default where nothing is chosen.
/// </summary>
public sealed class IdentifierContext : IIdentifierContext
{
    /// <summary>
    /// Indexes 0 to 2 map to Id1 to Id3. A null slot means that no identifier is chosen, and Id1 to
    /// Id3 pass that null straight through.
    /// </summary>
    private readonly Identifier?[] _ids = new Identifier?[3];
    private readonly IMapStorageAccess _mapStorageAccess;
    /// <summary>
    /// Slot 0 starts visible and Load never changes it; each load resets slots 1 and 2 to false.
    /// </summary>
    private readonly bool[] _visible = [true, false, false];

    public IdentifierContext(IMapStorageAccess mapStorageAccess, IMapProjectManager mapProjectManager)
    {
        _mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));
        mapProjectManager.ActiveMapChanged += (_, e) => e.HandleAsync(async () => await Load()).SafeFireAndForget();
        Load().SafeFireAndForget();
    }

    public Identifier Id1 => _ids[0]!;

    public Identifier Id2 => _ids[1]!;

    public bool Id2Visible => _visible[1];

    public Identifier Id3 => _ids[2]!;

    public bool Id3Visible => _visible[2];

    public event EventHandler<AsyncEventArgs>? SelectedIdChanged;

    public Task ChangeId1(string identifierName) => ChangeId(0, identifierName);

    public Task ChangeId2(string identifierName) => ChangeId(1, identifierName);

    public Task ChangeId2Visibility(bool visible) => ChangeVisibility(1, visible);

    public Task ChangeId3(string identifierName) => ChangeId(2, identifierName);

    public Task ChangeId3Visibility(bool visible) => ChangeVisibility(2, visible);

    public Task<string> GetId1Value(PlotKey plotKey) => GetIdValue(0, plotKey);

    public Task<string> GetId2Value(PlotKey plotKey) => GetIdValue(1, plotKey);

    public Task<string> GetId3Value(PlotKey plotKey) => GetIdValue(2, plotKey);

    /// <summary>
    /// Index 0 gives the prefix followed by 1, and index 2 the prefix followed by 3. Visibility
    /// keys add "Visible" to the end.
    /// </summary>
    private static string IdKey(int index) => $"{ReservedSettings.ID_PREFIX}{index + 1}";

    private async Task ChangeId(int index, string identifierName)
    {
        // The identifier is fetched before the setting is saved, so a failed lookup leaves the
        // stored choice unchanged.
        _ids[index] = await _mapStorageAccess.Storage.GetIdentifier(identifierName).ConfigureAwait(false);
        await _mapStorageAccess.Storage.SaveSetting(IdKey(index), identifierName).ConfigureAwait(false);
        await SelectedIdChanged.InvokeAsync(this);
    }

    private async Task ChangeVisibility(int index, bool visible)
    {
        _visible[index] = visible;
        // bool.ToString gives "True" or "False", which Load reads back with bool.Parse.
        await _mapStorageAccess.Storage.SaveSetting(IdKey(index) + "Visible", visible.ToString()).ConfigureAwait(false);
        await SelectedIdChanged.InvokeAsync(this);
    }

    /// <summary>
    /// Empty where no identifier is chosen or the plot holds no value for it.
    /// </summary>
    private async Task<string> GetIdValue(int index, PlotKey plotKey)
    {
        if (_ids[index] is not { } identifier)
            return string.Empty;

        var data = await _mapStorageAccess.CachedStorage.GetIdentifierData(new IdentifierDataKey(identifier.Name, plotKey)).ConfigureAwait(false);
        return data?.Value?.ToString() ?? string.Empty;
    }

    private async Task Load()
    {
        // The slots are cleared first, so a map that is not loaded leaves no identifiers, with
        // only slot 0 visible.
        Array.Clear(_ids);
        _visible[1] = _visible[2] = false;
        if (_mapStorageAccess.IsLoaded)
        {
            var storage = _mapStorageAccess.Storage;
            var identifiers = await storage.GetAllIdentifiers().ConfigureAwait(false);
            for (var index = 0; index < _ids.Length; index++)
            {
                var name = await storage.GetSetting(IdKey(index), s => s).ConfigureAwait(false);
                // A stored name that matches none of the map's identifiers leaves the slot null.
                _ids[index] = identifiers.FirstOrDefault(i => i.Name == name);
                if (index > 0)
                    _visible[index] = await storage.GetSetting(IdKey(index) + "Visible", bool.Parse).ConfigureAwait(false);
            }
        }

        await SelectedIdChanged.InvokeAsync(this);
    }
}
