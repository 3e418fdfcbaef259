/*
 * Links the project lock switch to the project status repository in both directions and fills in
 * the patient name and export date. Switch toggles are written to the repository. Repository
 * changes are pushed back to the switch and the name holder through the receiver callbacks.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

public class NameAndLockController : MonoBehaviour, ProjectStatusReciever, TeldezoSwitchDelegate
{
    [Header("Public UI properties")]
    public TeldezoSwitch projectLockedSwitch;
    public NameLockHolderController nameAndLock;
    
    [Header("Public dependency properties")]
    public WorkspaceLoader workspaceLoader;
    public StateManager stateManager;
    public ProjectStatusRepository projectStatusRepository;

    private void Start()
    {
        // Registering as a receiver lets the repository call projectLockChangedTo and
        // exportDateChanged.
        projectStatusRepository.addReciever(this);
        projectLockedSwitch.switchDelegate = this;
    }

    /// <summary>
    /// The name is refreshed each time the object is enabled, not only once.
    /// </summary>
    private void OnEnable() {
        nameAndLock.setName(workspaceLoader.getIosAppInfo().patientName);
    }

    /// <summary>
    /// Ignores switches other than the lock switch, then maps on to locked and off to unlocked.
    /// </summary>
    public void statusChanged(TeldezoSwitch source, bool status)
    {
        if (source == projectLockedSwitch)
        {
            if (status)
            {
                projectStatusRepository.setProjectLocked();
            }
            else
            {
                projectStatusRepository.setProjectUnlocked();
            }
        }
    }

    /// <summary>
    /// Mirrors the repository's lock state onto the switch.
    /// </summary>
    public void projectLockChangedTo(bool locked)
    {
        projectLockedSwitch.setStatus(locked);
    }

    public void exportDateChanged(System.DateTime? dateTime)
    {
        nameAndLock.setExportDate(dateTime);
    }
}
