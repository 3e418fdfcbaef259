/*
 * An internal contract that tracks the project lock state and the nullable last export date, and
 * registers status receivers.
 */
using System;


interface ProjectStatusRepositoryInterface
{
    bool isProjectLocked();
    void setProjectLocked();
    void setProjectUnlocked();
    void lockStatusLoadedFromVis(bool isLocked);
    void addReciever(ProjectStatusReciever reciever);
    DateTime? getLastExportDate();
    void setExportDate(DateTime? dateTime);
}
