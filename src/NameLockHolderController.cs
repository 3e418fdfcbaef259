/*
 * Shows a patient name and an optional export date in two text fields, hiding the export text
 * until a date is given.
 */
using UnityEngine;
using System;
using TMPro;

public class NameLockHolderController : MonoBehaviour {
    [Header("Public UI properties")] public TMP_Text nameText;
    public TMP_Text exportText;

    private void Start() {
        exportText.gameObject.SetActive(false);
    }

    /// <summary>
    /// Names longer than 20 characters are cut to their first 20 plus "...", so a 25-character name
    /// shows as 23 characters.
    /// </summary>
    public void setName(string name) {
        if (name.Length > 20) {
            nameText.text = name.Substring(0, 20) + "...";
        }
        else {
            nameText.text = name;
        }
    }

    public void setExportDate(DateTime? dateTime) {
        if (dateTime == null) {
            exportText.gameObject.SetActive(false);
            return;
        }

        exportText.gameObject.SetActive(true);
        // The date is shown as two-digit day and month and a four-digit year separated by dots.
        exportText.text = "exported - " + dateTime?.ToString("dd.MM.yyyy");
    }
}
