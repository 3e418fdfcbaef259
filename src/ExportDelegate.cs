using System;
using UnityEngine;

public interface ExportDelegate
{
    void advanceTimeline(bool synchronous);
    /// <summary>
    /// Exportability is reported separately for the upper and lower jaw.
    /// </summary>
    bool isUpperStepExportable();
    bool isLowerStepExportable();
    /// <summary>
    /// The dialog gets the current export state together with an integer index.
    /// </summary>
    void updateDialog(ExportProcesState state, int index);
    void exportCompleted();
    WorkspaceLoader getWorkspaceLoader();
    PatientDescriptionRepository getPatientDescriptionRepository();
}

/// <summary>
/// Enum describing state of current STL or VIS exportation
/// </summary>
public enum ExportProcesState
{
    /// <summary>
    /// Values run from Merge 0 through Idle 4 in declaration order.
    /// </summary>
    Merge, ToStl, Ziping, CompressingDone, Idle
}

/// <summary>
/// Enum describing types if exportation
/// </summary>
public enum ExportType
{
    VIS, STL
}
