/*
 * Tracks three selected identifiers, where only the second and third have visibility flags. Each
 * identifier is changed by name through an async method, and SelectedIdChanged carries
 * AsyncEventArgs. The value of each identifier for a PlotKey is read back asynchronously as a
 * string.
 */
using ELBELIA.Alta.Storage.Map;
using System;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Map;

public interface IIdentifierContext
{
    Identifier Id1 { get; }

    Identifier Id2 { get; }

    bool Id2Visible { get; }

    Identifier Id3 { get; }

    bool Id3Visible { get; }

    Task ChangeId1(string identifierName);

    Task ChangeId2(string identifierName);

    Task ChangeId2Visibility(bool visible);

    Task ChangeId3(string identifierName);

    Task ChangeId3Visibility(bool visible);

    Task<string> GetId1Value(PlotKey plotKey);

    Task<string> GetId2Value(PlotKey plotKey);

    Task<string> GetId3Value(PlotKey plotKey);

    event EventHandler<AsyncEventArgs> SelectedIdChanged;
}
