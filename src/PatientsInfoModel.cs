/*
 * Defines serializable data for patient records and a remaining-patient counter. Patient stores
 * ids, paths to the upper jaw, lower jaw and vis files, timestamps, sync and export state, and a
 * category that defaults to To Do. isReadyToOpen combines string checks with file checks that go
 * through FileLoaderDataSource.isFileEmpty, so every call reaches into storage.
 */
using System;
using System.Runtime.Serialization;
using UnityEngine;

[Serializable]
public class PatientsInfoModel{
    /// <summary>
    /// The only constructor overwrites this initial 5 with its argument.
    /// </summary>
    public int numberOfPatientsLeft = 5;

    public PatientsInfoModel(int numberOfPatientsLeft){
        this.numberOfPatientsLeft = numberOfPatientsLeft;
    }
}


[Serializable]
public class Patient 
{
    public string id = "";
    public string supabaseId = "";
    public string ownerDoctorId = "";
    public string name = "";
    public string upperJawUrl = "";
    public string lowerJawUrl = "";
    public string visFileUrl = "";
    public string lastModifiedTimestamp = "";
    public string lastActivityAt = "";
    public string previewUrl = "";
    public string previewImageData = "";
    public string avatarPhoto = "";
    public string notes = "";
    public bool wasOpened;
    public int upperSteps;
    public int lowerSteps;
    public string syncStatus = "unknown";
    public bool isExported;
    public string exportedAt = "";
    public string category = "To Do";
    public bool charged;

    /// <summary>
    /// Jaw paths are assigned by name, so the arguments go upper first and then lower, even though
    /// the body sets lower first. lastModifiedTimestamp uses local time in the culture's default
    /// format, while lastActivityAt uses UTC in the round-trip "o" format.
    /// </summary>
    public Patient(string id, string name, string upperJawUrl, string lowerJawUrl, string visFilePath, string previewUrl){
        this.id = id;
        this.name = name;
        this.lowerJawUrl = lowerJawUrl;
        this.upperJawUrl = upperJawUrl;
        this.visFileUrl = visFilePath;
        this.previewUrl = previewUrl;
        this.lastModifiedTimestamp = DateTime.Now.ToString();
        this.lastActivityAt = DateTime.UtcNow.ToString("o");
    }
    [OnDeserialized]
    private void OnDeserialized(StreamingContext context) 
    {
    }


    /// <summary>
    /// Requires a non-empty id and name plus at least one usable file. A patient with empty jaw
    /// paths but a non-empty vis file still qualifies.
    /// </summary>
    public bool isReadyToOpen(){
        return (hasAtLeastOneJaw() || hasNonEmptyVisFile()) && !isNullOrEmpty(id) && !isNullOrEmpty(name);
    }

    public bool hasAtLeastOneJaw(){
        var isLowerJawNonEmpty = false;
        var isUpperJawNonEmpty = false;

        // Empty paths are skipped, so the file check runs only on a real path.
        if (isNullOrEmpty(lowerJawUrl))
        {
            isLowerJawNonEmpty = false;
        }else{
            isLowerJawNonEmpty = isFileNonEmpty(lowerJawUrl);
        }

        if (isNullOrEmpty(upperJawUrl))
        {
            isUpperJawNonEmpty = false;
        }else{
            isUpperJawNonEmpty = isFileNonEmpty(upperJawUrl);
        }
    
        Debug.Log($"Has one jaw L: {isLowerJawNonEmpty} | U: {isUpperJawNonEmpty}");

        return (isUpperJawNonEmpty || isLowerJawNonEmpty);
    }

    public bool hasNonEmptyVisFile(){
        
        if (isNullOrEmpty(visFileUrl)){
            Debug.Log("Vis file null or empty");
            return false;
        }

        // isFileNonEmpty is called twice, once for the log and once for the result, so the file is
        // checked two times.
        Debug.Log($"Vis file [{visFileUrl}] non empty {isFileNonEmpty(visFileUrl)}");
        return isFileNonEmpty(visFileUrl);
    }

    private bool isNullOrEmpty(string text){
        return ((text == null) || (text.Length == 0));
    }

    private bool isFileNonEmpty(string path){
        return !FileLoaderDataSource.isFileEmpty(path);
    }

}
