using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace Migration
{
	// the 2.5 (correctly 3) release interfaces with editor mode triangle painting and the viewmode (as it was called then will be removed)
	// this leads to SwitchToEditorModeAction actually showing the previous mode is the viewmode being used instead of the editor mode.
	// undo migration should either remove this with various other cleanup or can be migrated to the mode it was actually used to perform.

	// also the aligner mode has been partly restructured so the referenced annotationStage will not match the stage being used, even though it has the same index.
	// this can be fixed, other than that it should be reasonable data.
	public class UndoMigration2to3 : UndoMigration
	{
		public UndoMigration2to3() : base(2, 3) { }

		public override void doMigration(StateManager sm, ref List<_UndoAction> actions)
		{
			// find actions which relate to editor mode / aligner
			List<int> removeIndicies = new List<int>();
			for (int i = 0; i < actions.Count; i++)
			{
				_UndoAction action = actions[i];
				if (canRemoveAction(action))
				{
					removeIndicies.Add(i);
				}
			}

			// Removing from the highest index down keeps the earlier collected indices valid after
			// each RemoveAt.
			for (int i = removeIndicies.Count - 1; i >= 0; i--)
			{
				int removeIndex = removeIndicies[i];
				actions.RemoveAt(removeIndex);
				// The pointer moves back for every removed action at or before it, e.g. pointer 5
				// with actions 2 and 7 removed ends at 4.
				if (sm.historyPointer >= removeIndex) sm.historyPointer--; // shift the action pointer to the correct location

			}

			// Aligner stages are fixed after removal, so only the kept actions are altered.
			actions.ForEach(alterAction);

            // now switch to editor actions need to be handled by the model mode
            while (actions.Any(action => action is Undo.SwitchToEditorMode))
            {
                // Each pass replaces one SwitchToEditorMode with a SwitchToModelMode, so the loop
                // ends once none are left.
                int allEditModesActionIndex = actions.FindIndex(action => action is Undo.SwitchToEditorMode);
                Undo.SwitchToEditorMode switchAction = actions[allEditModesActionIndex] as Undo.SwitchToEditorMode;
                Undo.SwitchToModelMode newAction = new Undo.SwitchToModelMode();
                // Only previousStage is carried over to the replacement action.
                newAction.previousStage = switchAction.previousStage;
                actions[allEditModesActionIndex] = newAction;
                Debug.Log("Replacing history action: " + switchAction.getVisHistoryName());
            }
      

		}

		/// <summary>
		/// Drops editor switches that came from the obsolete viewer and model switches that came
		/// from the obsolete edit idle.
		/// </summary>
		private bool canRemoveAction(_UndoAction action)
		{
			bool becomesViewer = (action is Undo.SwitchToEditorMode) && ((Undo.SwitchToEditorMode)action).previousStage == StateManager.ActiveStage._OBSOLETE_VIEWER_IDLE; // was when users still switched back, now stuck in viewer
			bool becomesEditor = (action is Undo.SwitchToModelMode) && ((Undo.SwitchToModelMode)action).previousStage == StateManager.ActiveStage._OBSOLETE_EDIT_IDLE; // went to viewer and then switched to editor mode pointedly
			if (becomesViewer || becomesEditor)
				Debug.Log("Removing history action: " + action.getVisHistoryName());
			return becomesViewer || becomesEditor;
		}

		private void alterAction(_UndoAction action)
		{
			if ((action is Undo.SwitchToAlignerMode) && ((Undo.SwitchToAlignerMode)action).previousStage == StateManager.ActiveStage._OBSOLETE_EDIT_IDLE)
			{
				((Undo.SwitchToAlignerMode)action).previousStage = StateManager.ActiveStage.MODEL_IDLE;
				Debug.Log("Altering history action: " + action.getVisHistoryName());
			}
		}

		public override void migrateActiveStage(StateManager sm, ref StateManager.ActiveStage inputStage)
		{
			StateManager.ActiveStage input = inputStage;
			// Both obsolete idle stages map to MODEL_IDLE; any other stage passes through
			// unchanged.
			if (input == StateManager.ActiveStage._OBSOLETE_VIEWER_IDLE ||
				input == StateManager.ActiveStage._OBSOLETE_EDIT_IDLE)// where an obsolete state got returned to the new idle state
				inputStage = StateManager.ActiveStage.MODEL_IDLE;
		}
	}

	public static class UndoMigrator
	{
		private static UndoMigration2to3 migration2To3 = new UndoMigration2to3();

		public static void checkUndoMigration(VisFileReader vfr, StateManager sm, ref List<_UndoAction> actions)
		{
			// Files at version 2 or below get migrated; version 3 and newer are left as read.
			if (vfr.visDataVersion <= 2) // this is the last version affected by this update
			{
				migration2To3.doMigration(sm, ref actions);
			}
		}

		public static void getMigratedState(VisFileReader vfr, StateManager sm, ref StateManager.ActiveStage inputStage)
		{
			if (vfr.visDataVersion <= 2) // this is the last version affected by this update
			{
				migration2To3.migrateActiveStage(sm, ref inputStage);
			}
		}
	}
}
