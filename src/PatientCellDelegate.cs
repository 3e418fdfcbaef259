/*
 * Callbacks for gestures on a patient cell; a category change passes an Action that receives the
 * chosen category string.
 */
using System;
using UnityEngine;

public interface PatientCellDelegate
{
    void patientCellTapped(Patient patient);
    void patientCellLongTapped(Patient patient);
    void patientCellEditTapped(Patient patient);
    void patientCellCategoryChangeTapped(Patient patient, Action<string> onCategorySelected);
}
