using UnityEngine;

/// <summary>
/// Keeps whether the user has confirmed the terms and conditions on this device. The flag is
/// stored by the database (tac.save), so an acceptance survives a restart; until then the case
/// list sends every action to the terms alert.
/// </summary>
public class TermsAndConditionsRepository : MonoBehaviour
{
    public SerializeDatabase database;

    public bool hasToConfirmTac()
    {
        return !getDatabase().isTacConfirmed();
    }

    public void confirmTac()
    {
        getDatabase().saveTacStatus(true);
    }

    /// <summary>
    /// Looked up on first use rather than in Start, because the case list asks already in its own
    /// Start.
    /// </summary>
    private SerializeDatabase getDatabase()
    {
        if (database == null)
            database = GameObject.FindGameObjectWithTag("DataSource").GetComponent<SerializeDatabase>();
        return database;
    }
}
