/*
 * Puts the trim stage into draw-cut mode and saves nothing to the vis history.
 */
using UnityEngine;
using UnityEngine.Events;
using g3;

namespace Undo
{
	public class TrimSetModeFreeHandCut : _UndoAction
	{
		protected virtual TrimGeneralStageController trimController(StateManager sm)
		{
			return sm.trimStageController;
		}


		protected override void doLoadFromVis(VisFileReader vfr)
		{
		}

		protected override void doSaveToVis(VisFileWriter vfw)
		{
		}

		public override void undoAction(StateManager sm)
		{
			// Undo always returns to camera move, whatever mode was active before the switch.
			trimController(sm).switchToCameraMove();
		}

		public override void doAction(StateManager sm)
		{
			trimController(sm).switchToDrawCut();
		}
	}
}
