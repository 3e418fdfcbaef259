/*
 * Shows a floating context menu above a timeline cell and forwards its button taps to that cell's
 * controller. showContextMenu stores the tapped cell's controller, picks which upper and lower
 * set, delete and extend buttons are visible from the model's step types, builds the add and
 * remove refinement buttons by cloning the set-upper button, and then activates the parent panel.
 * While a controller is held, Update pins the menu to that cell's top edge every frame.
 * hideContextMenu deactivates the parent and clears the controller, after which every tap
 * forwarder does nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Lean.Gui;

public class TimelineCellContextPanel: MonoBehaviour {

	[Header("Public UI properties")]
	public GameObject deleteUpper;
	public GameObject deleteLower;
	public GameObject setUpper;
	public GameObject setLower;
	public GameObject extendUpperRight;
	public GameObject extendLowerRight;

	[Header("Public properties")]
	public float contextMenuHideOffset = 8f;

	public TimelineCellController cellController;

	float startingPosition;

	void Update() {
		setPositionToTrackedCell();
	}

	private GameObject addRefinementBtn;
	private GameObject removeRefinementBtn;

	/// <summary>
	/// Guards the one-time enlargement below. Without it, each show would multiply the scale again:
	/// 1 → 1.5 → 2.25.
	/// </summary>
	bool scaled;

	public void showContextMenu(TimelineStepModel model, TimelineCellController timelineCellController) {
		cellController = timelineCellController;
		if(!scaled) {
			scaled = true;
			transform.localScale = transform.localScale * 1.5f;
		}

		// [refinement] Add/Remove refinement buttons: cloned from the panel's existing TextButton
		// (no new asset needed — the panel already carries the pattern). Both built lazily; only
		// the one matching the current boundary state is shown. Flag off: built but hidden.
		ensureRefinementButton();
		// The two refinement buttons exclude each other. With the flag on, exactly one shows,
		// chosen by whether the step is already a refinement boundary; with the flag off, both
		// stay hidden. The null checks cover a build that failed in ensureRefinementButton.
		if(addRefinementBtn != null) addRefinementBtn.SetActive(TeldezoFeatureFlags.Refinement && !model.isRefinementBoundary);
		if(removeRefinementBtn != null) removeRefinementBtn.SetActive(TeldezoFeatureFlags.Refinement && model.isRefinementBoundary);
		
		startingPosition = cellController.transform.position.x;
		// Positions the menu straight away, so it does not sit at its previous spot until the next
		// Update.
		setPositionToTrackedCell();

		// Upper row: a goal or double goal can be deleted or extended right, a counted movement
		// can be set, and no movement shows none of the three. Any other value leaves these
		// buttons as the previous show left them.
		switch(model.upperStepType) {
		case TimelineStepType.noMovement: {
				setUpper.SetActive(false);
				deleteUpper.SetActive(false);
				extendUpperRight.SetActive(false);
			}
			break;
		case TimelineStepType.goal:
		case TimelineStepType.doubleGoal: {
				setUpper.SetActive(false);
				deleteUpper.SetActive(true);
				extendUpperRight.SetActive(true);
			}
			break;
		case TimelineStepType.countedMovement: {
				setUpper.SetActive(true);
				deleteUpper.SetActive(false);
				extendUpperRight.SetActive(false);
			}
			break;
		}

		// The lower row follows the same rules as the upper row.
		switch(model.lowerStepType) {
		case TimelineStepType.noMovement:
			setLower.SetActive(false);
			deleteLower.SetActive(false);
			extendLowerRight.SetActive(false);
			break;
		case TimelineStepType.goal:
		case TimelineStepType.doubleGoal: {
				setLower.SetActive(false);
				deleteLower.SetActive(true);
				extendLowerRight.SetActive(true);
			}
			break;
		case TimelineStepType.countedMovement: {
				setLower.SetActive(true);
				deleteLower.SetActive(false);
				extendLowerRight.SetActive(false);
			}
			break;
		}
		// Turn panel on
		gameObject.transform.parent.gameObject.SetActive(true);
	}

	public void hideContextMenu() {
		// Turn panel off
		gameObject.transform.parent.gameObject.SetActive(false);
		// With no controller, Update stops repositioning and taps that arrive after hiding are
		// ignored.
		cellController = null;
	}

	/// <summary>
	/// Each tap handler forwards to the tracked cell controller, and the null-conditional call
	/// drops it when no cell is tracked.
	/// </summary>
	public void deleteUpperGoalTapped() {
		cellController?.deleteUpperGoalTapped();
	}

	public void deleteLowerGoalTapped() {
		cellController?.deleteLowerGoalTapped();
	}

	public void setUpperGoalTapped() {
		cellController?.setUpperGoalTapped();
	}

	public void setLowerGoalTapped() {
		cellController?.setLowerGoalTapped();
	}

	public void extendUpperGoalLeftTapped() {
		cellController?.extendUpperGoalLeftTapped();
	}

	public void extendUpperGoalRightTapped() {
		cellController?.extendUpperGoalRightTapped();
	}

	public void extendLowerGoalLeftTapped() {
		cellController?.extendLowerGoalLeftTapped();
	}

	public void extendLowerGoalRightTapped() {
		cellController?.extendLowerGoalRightTapped();
	}

	void ensureRefinementButton() {
		// Returns once the add button exists, so the clones are normally built on the first show
		// only. Nothing is built when setUpper is missing.
		if(addRefinementBtn != null || setUpper == null) return;
		try {
		// Klon existujícího tlačítka (TextButton „Set Upper“) – stejný vizuál i pivot.
		addRefinementBtn = Instantiate(setUpper, setUpper.transform.parent);
		addRefinementBtn.name = "AddRefinement";
		// Moves the clone to the end of its parent's child order.
		addRefinementBtn.transform.SetAsLastSibling();
		// The label may be TextMeshPro or legacy UI Text. The true argument also searches inactive
		// children, since setUpper may be hidden when it is cloned.
		var tmp = addRefinementBtn.GetComponentInChildren<TMP_Text>(true);
		if(tmp != null) tmp.text = "Add refinement";
		else { var txt = addRefinementBtn.GetComponentInChildren<Text>(true); if(txt != null) txt.text = "Add refinement"; }
		// TextButton/Button čte onClick, LeanButton má vlastní OnClick — podporu obou typů.
		var tb = addRefinementBtn.GetComponentInChildren<TextButton>(true);
		if(tb != null) {
			// The clone carries setUpper's inspector-wired persistent listeners. Switching them
			// off stops a tap on the clone from also running the set-upper action.
			disablePersistent(tb.onClick); disablePersistent(tb.onLongClick); disablePersistent(tb.onRightClick);
			tb.onClick.AddListener(addRefinementTapped);
		} else {
			var b = addRefinementBtn.GetComponentInChildren<Button>(true);
			if(b != null) { disablePersistent(b.onClick); b.onClick.AddListener(addRefinementTapped); }
			else {
				var lb = addRefinementBtn.GetComponentInChildren<LeanButton>(true);
				if(lb != null) { disablePersistent(lb.OnClick); lb.OnClick.AddListener(addRefinementTapped); }
				else Debug.LogWarning("[refinement] Klon tlačítka nemá TextButton/Button/LeanButton — Add refinement nebude klikací.");
			}
		}
		Debug.Log($"[refinement] Tlačítko Add refinement napojeno ({(tb != null ? "TextButton" : "fallback")}).");

		// Remove refinement: klon stejného tlačítka, zobrazuje se když krok už hranici má.
		removeRefinementBtn = Instantiate(setUpper, setUpper.transform.parent);
		removeRefinementBtn.name = "RemoveRefinement";
		removeRefinementBtn.transform.SetAsLastSibling();
		var tmp2 = removeRefinementBtn.GetComponentInChildren<TMP_Text>(true);
		if(tmp2 != null) tmp2.text = "Remove refinement";
		else { var txt = removeRefinementBtn.GetComponentInChildren<Text>(true); if(txt != null) txt.text = "Remove refinement"; }
		var tb2 = removeRefinementBtn.GetComponentInChildren<TextButton>(true);
		if(tb2 != null) {
			disablePersistent(tb2.onClick); disablePersistent(tb2.onLongClick); disablePersistent(tb2.onRightClick);
			tb2.onClick.AddListener(removeRefinementTapped);
		}
		} catch(System.Exception e) {   // non-fatální: chybějící tlačítko ≠ pád panelu/prefabu
			Debug.LogWarning("[refinement] Stavba tlačítka selhala (non-fatální): " + e.Message);
			if(addRefinementBtn != null) { Destroy(addRefinementBtn); addRefinementBtn = null; }
		}
	}

	public void addRefinementTapped() => cellController?.addRefinementTapped();
	public void removeRefinementTapped() => cellController?.removeRefinementTapped();

	/// <summary>
	/// Persistent listeners cannot be removed at runtime, only switched Off. Listeners added later
	/// with AddListener are not affected.
	/// </summary>
	static void disablePersistent(UnityEngine.Events.UnityEvent ev) {
		if(ev == null) return;
		for(int i = 0; i < ev.GetPersistentEventCount(); i++) ev.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
	}

	void setPositionToTrackedCell() {
		if(cellController != null) {
			// Keep its z position unchanged
			Vector3 contextMenuPos = gameObject.transform.position;
			// X follows the cell's pivot in world space.
			float newX = cellController.transform.position.x;
			// Move contextMenu to the upper end of the tracked cell
			RectTransform cellRt = cellController.GetComponent<RectTransform>();
			// Converts the local point half the rect height above the pivot to world space. With a
			// centred pivot this is the cell's top edge; for example, a 200-unit-tall cell gives a
			// local y of 100.
			float newY = cellRt.TransformPoint(new Vector3(0f, cellRt.rect.height / 2, 0f)).y;
			gameObject.transform.position = new Vector3(newX, newY, contextMenuPos.z);
		}
	}
}
