/*
 * Owns a name object and a "Projected name" copy of it for one jaw. JawNamePositionSetter snaps
 * each child of the copy onto the model, pairing letter i of the name object with child i of the
 * copy. setNameGo replaces both objects and sets this gizmo's visibility from the nameEnabled
 * print setting when the feature flag is on. The copy's child positions and rotations are saved
 * and loaded through Vis streams under keys built from jawIndex.
 */
using g3;
using System;
using UnityEngine;



public class NamePositionGizmoController : MonoBehaviour
{


    public string nameText = "";


    private GameObject nameGO;
    private GameObject nameProjectedOnJawGO;

    private Vector3 beginMovePosition = Vector3.zero;

    ToothRotateHelper zAxisRotationHelper;

    public int jawIndex = -1;


    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {


        if (zAxisRotationHelper != null && nameGO != null)
        {
            // Keeps the rotation helper pivoting around the current name position each frame while
            // both exist.
            zAxisRotationHelper.rotatePoint = nameGO.transform.position;
        }
    }


    public void setNameGo(GameObject nameGO, ModelHandler.ModelJawType jawType, string nameText)
    {


        GameObject.Destroy(this.nameGO);
        // Destroying the previous name and its projected copy first means only one pair exists per
        // controller.
        GameObject.Destroy(this.nameProjectedOnJawGO);


        this.nameGO = nameGO;
        this.nameText = nameText;
        nameGO.transform.SetParent(this.transform, true);

        // The copy is taken after reparenting, so it shares this parent and starts with the same
        // child letters in the same order.
        this.nameProjectedOnJawGO = GameObject.Instantiate(nameGO, nameGO.transform.parent);
        this.nameProjectedOnJawGO.name = "Projected name";

        if (TeldezoFeatureFlags.NameRespectsPrintSetting)
        {
            // Name slider visibility follows the nameEnabled print setting.
            PrintSettingsRepository repo = UnityEngine.Object.FindAnyObjectByType<PrintSettingsRepository>(FindObjectsInactive.Include);
            // Without a PrintSettingsRepository, found even among inactive objects, the gizmo
            // stays visible.
            this.gameObject.SetActive(repo == null || repo.printSettings.nameEnabled);
        }
        else
        {
            gameObject.SetActive(true);
        }

    }

    public GameObject getNameGo()
    {
        return this.nameGO;
    }

    public GameObject getnameProjectedOnJaw()
    {
        return this.nameProjectedOnJawGO;
    }

    private string getVisDataName(string append)
    {
        // For example, jawIndex 1 with "NameText" gives "NamePositionGizmoController:1/NameText".
        return "NamePositionGizmoController:" + this.jawIndex + "/" + append;
    }

    internal void saveStructureToStream(VisFileWriter vfw)
    {
        vfw.write(this.nameProjectedOnJawGO != null, getVisDataName("NameGOExists"));
        if (this.nameProjectedOnJawGO != null)
        {
            vfw.write(this.nameText, getVisDataName("NameText"));
            var all = this.nameProjectedOnJawGO.GetAllChilds();
            for (int i = 0; i < all.Count; i++)
            {

                // One position and rotation pair is written per child index, so the letter count
                // is implied by the keys.
                vfw.write(all[i].transform.position, getVisDataName("NamePosition" + i));
                vfw.write(all[i].transform.rotation, getVisDataName("NameRotation" + i));
            }
        }
    }

    internal void loadStructureFromStream(VisFileReader vfr)
    {
        if (vfr.readBoolean(getVisDataName("NameGOExists")))
        {
            this.nameText = vfr.readString(getVisDataName("NameText"));


            var modelHandler = this.GetComponentInParent<ModelHandler>();
            // The saved text is run through the letter creator's setter again, so it is filtered
            // the same way before the letters are built.
            modelHandler.letterCreator.textToWrite = nameText;

            GameObject nameGO = modelHandler.letterCreator.createTextWithBase(true);


            GameObject newNameGO = Instantiate(nameGO, Vector3.zero, Quaternion.identity, this.transform);

            modelHandler.jawBase.addText(newNameGO, nameText);
            Destroy(nameGO);


            // Reads one saved pose per current child of the projected copy, so the child count at
            // this point must match the number of poses that were saved.
            var all = this.nameProjectedOnJawGO.GetAllChilds();
            for (int i = 0; i < all.Count; i++)
            {
                all[i].transform.position = vfr.readVector3(getVisDataName("NamePosition" + i));
                all[i].transform.rotation = vfr.readQuaternion(getVisDataName("NameRotation" + i));
            }

            //should hide the text
            this.nameGO.SetActive(false);

        }
    }





}
