/*
 * Drives one jaw slot of the UI: it toggles between the selected and unselected views, shows a
 * preview sprite, and forwards select, change and delete taps to the patient controller's upper or
 * lower handler, as chosen by jawType.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public enum JawType
{
    upper,
    lower
}

public class JawPickerController : MonoBehaviour
{
    public Image previewImage;
    public GameObject selectedJawView;
    public GameObject unselectedJawView;
    public UI.StlJawLoadable patientController;
    public JawType jawType = JawType.lower;

    public void clearSelected()
    {
        selectedJawView.SetActive(false);
        unselectedJawView.SetActive(true);
    }

    /// <summary>
    /// The preview must be non-null; each call builds a new sprite covering the whole texture with
    /// a centred pivot.
    /// </summary>
    public void setJawSelected(Texture2D preview)
    {
        selectedJawView.SetActive(true);
        unselectedJawView.SetActive(false);

        previewImage.sprite = Sprite.Create(preview, new Rect(0, 0, preview.width, preview.height), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// jawType alone picks the handler, so one prefab serves both jaws by setting this field.
    /// </summary>
    public void selectJawTapped()
    {
        if (jawType == JawType.lower)
        {
            patientController.selectLowerJawTapped();
        }
        else if (jawType == JawType.upper)
        {
            patientController.selectUpperJawTapped();
        }
    }

    public void changeTapped()
    {
        if (jawType == JawType.lower)
        {
            patientController.changeLowerJawTapped();
        }
        else if (jawType == JawType.upper)
        {
            patientController.changeUpperJawTapped();
        }
    }

    public void deleteTapped()
    {
        if (jawType == JawType.lower)
        {
            patientController.deleteLowerJawTapped();
        }
        else if (jawType == JawType.upper)
        {
            patientController.deleteUpperJawTapped();
        }
    }

}
