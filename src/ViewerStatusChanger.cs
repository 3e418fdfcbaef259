/*
 * Lets the viewer move the open patient to another status category. A button tap locates the
 * TransitionHelper and reads its private patient field through reflection. It then builds a modal
 * picker at runtime, listing the categories the patient may move to. Picking one updates the
 * patient in memory, saves it through the repository and, for cloud-backed cases, queues a sync.
 * The tap stores _pickerRoot and _patient, and the selection and dismiss handlers later read them.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;

/// <summary>
/// Changing patient status category in viewer.
/// Attaches to viewer's category/status button and moves patient between repository lists.
/// </summary>
public class ViewerStatusChanger : MonoBehaviour
{
    /// <summary>
    /// The picker lists the categories in this order, without the patient's current category and
    /// without the restricted ones.
    /// </summary>
    private static readonly List<string> CategoryOrder = new List<string>
    {
        "New Cases",
        "Active Cases",
        "Discontinued Cases",
        "Demo Cases"
    };

    /// <summary>
    /// These categories are never offered as targets. A patient already in "Demo Cases" still sees
    /// the other three, so it can be moved out of Demo Cases but never back in.
    /// </summary>
    private static readonly List<string> MoveRestricted = new List<string>
    {
        "Demo Cases"
    };

    private GameObject _pickerRoot;
    private Patient _patient;

    private void Start()
    {
        var button = GetComponent<Button>();
        if (button != null)
        {
            // Any listeners already on the button are removed, so a tap only opens this picker.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(OnStatusChangeTapped);
        }
        else
        {
            Debug.LogWarning("[ViewerStatusChanger] No Button component found on " + gameObject.name);
        }
    }

    private void OnStatusChangeTapped()
    {
        // Three lookups, tried in turn: any TransitionHelper including inactive ones, then an
        // active object named "TransitionHelper", then Resources.FindObjectsOfTypeAll, which also
        // returns objects the scene queries skip.
        var transitionHelper = FindAnyObjectByType<TransitionHelper>(FindObjectsInactive.Include);
        if (transitionHelper == null)
        {
            var helperObject = GameObject.Find("TransitionHelper");
            if (helperObject != null)
                transitionHelper = helperObject.GetComponent<TransitionHelper>();
        }
        if (transitionHelper == null)
        {
            var allHelpers = Resources.FindObjectsOfTypeAll<TransitionHelper>();
            if (allHelpers.Length != 0)
                transitionHelper = allHelpers[0];
        }
        if (transitionHelper == null)
        {
            Debug.LogWarning("[ViewerStatusChanger] TransitionHelper not found");
            return;
        }

        // The field is found by its name string, so renaming TransitionHelper's private patient
        // field makes every tap stop here.
        var patientField = typeof(TransitionHelper).GetField("patient", BindingFlags.NonPublic | BindingFlags.Instance);
        if (patientField == null)
        {
            Debug.LogError("[ViewerStatusChanger] Cannot access TransitionHelper.patient field");
            return;
        }

        // The patient is read again on each tap and kept for OnCategorySelected.
        _patient = patientField.GetValue(transitionHelper) as Patient;
        if (_patient == null)
        {
            Debug.LogWarning("[ViewerStatusChanger] No patient loaded in TransitionHelper");
            return;
        }

        var normalCategories = new List<string>();
        foreach (var cat in CategoryOrder)
        {
            // Example: a patient in "Active Cases" gets "New Cases" and "Discontinued Cases". A
            // category not in CategoryOrder leaves all three unrestricted entries.
            if (!MoveRestricted.Contains(cat) && cat != _patient.category)
                normalCategories.Add(cat);
        }

        ShowPicker(_patient.category, normalCategories);
    }

    private void ShowPicker(string currentCategory, List<string> categories)
    {
        // A second tap replaces the old overlay instead of stacking another on top of it.
        if (_pickerRoot != null)
            Destroy(_pickerRoot);

        var canvas = GetComponentInParent<Canvas>();
        if (canvas == null)
            canvas = FindObjectOfType<Canvas>();

        _pickerRoot = new GameObject("ViewerCategoryPicker");
        _pickerRoot.transform.SetParent(canvas.transform, false);
        var rt = _pickerRoot.AddComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMax = rt.offsetMin = Vector2.zero;
        // The dimmer stretches over the whole canvas, and SetAsLastSibling draws it above
        // everything else. Its Image takes taps but has no listener, so tapping outside the card
        // does nothing; only a category or Cancel closes the picker.
        _pickerRoot.AddComponent<Image>().color = new Color(0, 0, 0, 0.55f);
        _pickerRoot.transform.SetAsLastSibling();

        var card = new GameObject("Card");
        card.transform.SetParent(_pickerRoot.transform, false);
        var cardRt = card.AddComponent<RectTransform>();
        cardRt.anchorMin = cardRt.anchorMax = cardRt.pivot = new Vector2(0.5f, 0.5f);
        // The sum must match the LayoutElement heights below: 61 is the 44 title, 1 separator and
        // 16 of padding. Then come 52 per button, 1 per separator between buttons, an 8 gap and
        // the 52 cancel row. Example: 2 categories give 61 + 104 + 1 + 8 + 52 = 226.
        float cardHeight = 61 + categories.Count * 52 + (categories.Count - 1) * 1 + 8 + 52;
        cardRt.sizeDelta = new Vector2(340, cardHeight);

        var cardImage = card.AddComponent<Image>();
        cardImage.color = TeldezoUiStyle.PanelColor;
        // The rounded sprite is built at the card's exact pixel height, so it changes with the
        // number of categories.
        cardImage.sprite = TeldezoUiStyle.RoundedSprite(340, (int)cardHeight, 24);
        cardImage.type = Image.Type.Simple;
        var cardLayout = card.AddComponent<VerticalLayoutGroup>();
        cardLayout.padding = new RectOffset(8, 8, 8, 8);
        cardLayout.spacing = 0;
        cardLayout.childAlignment = TextAnchor.UpperCenter;
        // The layout stretches each child to the card's width, and each child's height comes from
        // its LayoutElement preferredHeight.
        cardLayout.childControlWidth = true;
        cardLayout.childControlHeight = true;
        cardLayout.childForceExpandWidth = true;
        cardLayout.childForceExpandHeight = false;

        var titleObj = new GameObject("Title");
        titleObj.transform.SetParent(card.transform, false);
        var title = titleObj.AddComponent<TextMeshProUGUI>();
        title.text = "Change Status";
        title.fontSize = 17;
        title.color = Color.white;
        title.alignment = TextAlignmentOptions.Center;
        FontLoader.ApplyBold(title);
        var titleLE = titleObj.AddComponent<LayoutElement>();
        titleLE.preferredHeight = 44;

        AddSeparator(card.transform);

        // 324 is the card's 340 width minus its 8 + 8 horizontal padding.
        int buttonWidth = 324;
        bool first = true;
        foreach (var cat in categories)
        {
            // Separators go only between buttons, so n buttons get n - 1 separators, as the height
            // formula assumes.
            if (!first) AddSeparator(card.transform);
            first = false;

            var btnGo = new GameObject(cat + "Btn");
            btnGo.transform.SetParent(card.transform, false);
            var btnImage = btnGo.AddComponent<Image>();
            btnImage.sprite = TeldezoUiStyle.RoundedSprite(buttonWidth, 52, 14);
            btnImage.type = Image.Type.Simple;
            var btn = btnGo.AddComponent<Button>();
            TeldezoUiStyle.ApplyItemTint(btn, btnImage);
            var btnLE = btnGo.AddComponent<LayoutElement>();
            btnLE.preferredHeight = 52;

            var labelObj = new GameObject("Label");
            labelObj.transform.SetParent(btnGo.transform, false);
            var labelRt = labelObj.AddComponent<RectTransform>();
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            labelRt.offsetMin = new Vector2(16, 0);
            labelRt.offsetMax = new Vector2(-16, 0);
            var label = labelObj.AddComponent<TextMeshProUGUI>();
            label.text = cat;
            label.fontSize = 16;
            label.color = TeldezoUiStyle.ItemTextColor;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            // Labels don't take raycasts, so taps reach the button's Image.
            label.raycastTarget = false;
            FontLoader.Apply(label);

            // A fresh local is taken for each button's lambda, so each button reports its own
            // category.
            string captured = cat;
            btn.onClick.AddListener(() => OnCategorySelected(captured));
        }

        // Gap before the cancel row (8 px).
        var gap = new GameObject("Gap");
        gap.transform.SetParent(card.transform, false);
        gap.AddComponent<RectTransform>();
        var gapLE = gap.AddComponent<LayoutElement>();
        gapLE.preferredHeight = 8;

        var cancelBtnGo = new GameObject("CancelBtn");
        cancelBtnGo.transform.SetParent(card.transform, false);
        var cancelImage = cancelBtnGo.AddComponent<Image>();
        cancelImage.sprite = TeldezoUiStyle.RoundedSprite(buttonWidth, 52, 14);
        cancelImage.type = Image.Type.Simple;
        var cancelBtn = cancelBtnGo.AddComponent<Button>();
        TeldezoUiStyle.ApplyAccentTint(cancelBtn, cancelImage);
        // Cancel only closes the picker; the category stays as it was.
        cancelBtn.onClick.AddListener(DismissPicker);
        var cancelLE = cancelBtnGo.AddComponent<LayoutElement>();
        cancelLE.preferredHeight = 52;

        var cancelLabelObj = new GameObject("Label");
        cancelLabelObj.transform.SetParent(cancelBtnGo.transform, false);
        var cancelLabelRt = cancelLabelObj.AddComponent<RectTransform>();
        cancelLabelRt.anchorMin = Vector2.zero;
        cancelLabelRt.anchorMax = Vector2.one;
        cancelLabelRt.offsetMax = cancelLabelRt.offsetMin = Vector2.zero;
        var cancelLabel = cancelLabelObj.AddComponent<TextMeshProUGUI>();
        cancelLabel.text = "Cancel";
        cancelLabel.fontSize = 16;
        cancelLabel.color = Color.white;
        cancelLabel.alignment = TextAlignmentOptions.Center;
        cancelLabel.raycastTarget = false;
        FontLoader.ApplyBold(cancelLabel);
    }

    /// <summary>1px separator line.</summary>
    private static void AddSeparator(Transform parent)
    {
        var go = new GameObject("Separator");
        go.transform.SetParent(parent, false);
        go.AddComponent<RectTransform>();
        var le = go.AddComponent<LayoutElement>();
        le.preferredHeight = 1;
        var image = go.AddComponent<Image>();
        image.color = TeldezoUiStyle.SeparatorColor;
        image.raycastTarget = false;
    }

    private void OnCategorySelected(string newCategory)
    {
        // If no patient is held, nothing changes and the picker still closes.
        if (_patient != null)
        {
            // The in-memory patient changes first. If the Dependencies object or its
            // PatientRepository is missing, nothing is saved and no error is logged.
            _patient.category = newCategory;
            Debug.Log("[ViewerStatusChanger] Category changed to: " + newCategory +
                " for patient " + _patient.name);

            var dependencies = GameObject.FindGameObjectWithTag("Dependencies");
            if (dependencies != null)
            {
                var patientRepo = dependencies.GetComponent<PatientRepository>();
                if (patientRepo != null)
                {
                    patientRepo.updatePatientCategory(_patient.id, newCategory);
                    Debug.Log("[ViewerStatusChanger] Category persisted via PatientRepository");
                }
            }
            var csm = FindObjectOfType<CaseSyncManager>();
            // Only patients with a supabaseId are queued for cloud sync; the others are saved only
            // through the repository.
            if (csm != null && !string.IsNullOrEmpty(_patient.supabaseId))
            {
                csm.MarkCategoryDirty(_patient.supabaseId);
                csm.EnqueueCategoryChange(_patient.supabaseId, newCategory);
            }
        }

        DismissPicker();
    }

    private void DismissPicker()
    {
        if (_pickerRoot != null)
        {
            Destroy(_pickerRoot);
            // Clearing the field stops a later ShowPicker from destroying an object that is
            // already gone.
            _pickerRoot = null;
        }
    }
}
