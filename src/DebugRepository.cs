/*
 * Provides debug actions behind an alert: hiding it, opening the PC file picker, or wiping all
 * local data. Start finds the database and file loader on the DataSource object, while debugAlert
 * and pickerHelper come from the inspector.
 */
using UnityEngine;


public class DebugRepository: MonoBehaviour {
    public GameObject debugAlert;

    public FileLoaderDataSource fileLoaderDataSource;
    public SerializeDatabase database;
    public FilePickerHelper pickerHelper;

    void Start()
    {
        
        var go = GameObject.FindGameObjectWithTag("DataSource");
        fileLoaderDataSource = go.GetComponent<FileLoaderDataSource>();

        database = go.GetComponent<SerializeDatabase>();
    }

    public void showDebugAlert(){
    }

    public void hideDebugAlert(){
        debugAlert.SetActive(false);

    }

    public void showFileBrowser(){
        debugAlert.SetActive(false);
        pickerHelper.startPCFilePicker();
    }

    public void deleteAll(){
        database.clearAll();

        // Runs after the database wipe and removes the loader's files under an empty relative
        // path.
        fileLoaderDataSource.deleteFolder("");

        debugAlert.SetActive(false);
    }
}
