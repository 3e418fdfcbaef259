/*
 * Keeps the patient description, loads it from and saves it to vis files, and builds a default
 * from the patient name whenever no description is stored.
 */
using UnityEngine;

public class PatientDescriptionRepository : MonoBehaviour
{
    public WorkspaceLoader worskpaceLoader;
    private string userDescription;

    public void loadFromVis(VisFileReader vfr)
    {
        // Files with data version below 8 carry no description, so they get the default; a failed
        // read in a newer file also falls back to it.
        if (vfr.visDataVersion >= 8)
        {
            try {
                userDescription = vfr.readString(VisConfig.patientDescription);
            } catch {
                userDescription = getDefaultUserDescription();
            }
        }
        else
        {
            userDescription = getDefaultUserDescription();
        }
    }

    public void saveToVis(VisFileWriter vfw)
    {
        vfw.write(getUserDescription(), VisConfig.patientDescription);
    }


    // get methods
    public string getUserDescription()
    {
        // Returns the default while nothing is loaded or set, so saveToVis never writes null.
        if (userDescription == null) return getDefaultUserDescription();
        else return userDescription;
    }
    // set methods
    public void saveUserDescription(string userDescription)
    {
        this.userDescription = userDescription;
        worskpaceLoader.saveWorkspace(null);
    }
    // helper methods
    private string getDefaultUserDescription()
    {
        string patientName = worskpaceLoader.getIosAppInfo().patientName;
        return "Patient " + patientName + "\n" + "\n" + "More info about " + patientName;
    }
}
