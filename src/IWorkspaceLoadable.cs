using UnityEngine;

/// <summary>
/// Interface for scripts that need to be loaded/saved into/from workspace.
/// </summary>
public interface IWorkspaceLoadable
{
    /// <summary>
    /// Structure and data are written and read through separate methods, never one combined pass.
    /// </summary>
    void saveStructureToStream(VisFileWriter vfw);
    void saveDataToStream(VisFileWriter vfw);
    void loadStructureFromStream(VisFileReader vfr);
    void loadDataFromStream(VisFileReader vfr);
    void prepareSync();
    void finishLoadingAsync();
}
