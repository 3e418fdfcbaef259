/*
 * Callbacks for changes to the lock state and to the nullable export date.
 */
using System;

public interface ProjectStatusReciever
{
    void projectLockChangedTo(bool locked);
    void exportDateChanged(DateTime? dateTime);
}
