/*
 * Sets up the viewer's drop-zone screen. On enable it labels the prompt by platform, its tap
 * handlers open the model file dialog or the sign-in screen, and on disable it deletes the
 * temporary patient jaw folder.
 */
using UnityEngine;
using TMPro;

public class ViewerDragAndDropScreenController:MonoBehaviour
{
    public MainRouter mainRouter;
    public ViewerModelLoader modelLoader;
    public FileLoaderDataSource fileLoaderDataSource;

    public TextMeshProUGUI dragAndDropLabel;
    void OnEnable()
    {
        setupScreen();
    }

    void OnDisable()
    {
        // Clean up the tmpPatient folder when leaving the viewer so it doesn't
        // linger on disk between runs.
        if (fileLoaderDataSource != null)
        {
            fileLoaderDataSource.deleteFolder(PatientRepository.patientJawTmpFolder);
            Debug.Log("[ViewerDragAndDrop] Cleaned up tmpPatient folder on viewer exit.");
        }
    }

    public void setupScreen()
    {
      OS os=OSHelper.getOS();

      Debug.Log( "setuping viewer screen "+os.ToString());
      // iOS gets a tap-only prompt, while every other OS also mentions drag and drop.
      if(os==OS.iOS)
      {
        dragAndDropLabel.text="Click here";
      }else
      {
        dragAndDropLabel.text="Drag & drop or click here";
      }
    }

    public void dragAndDropTapped()
    {
        this.modelLoader.pickVisUsingDialog();
    }

    public void loginTapped()
    {
        this.mainRouter.showSignInScreen();
    }
}
