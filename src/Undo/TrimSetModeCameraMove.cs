/*
 * Switches the trim stage to camera-move mode and remembers the mode it left, so undo can return
 * to it. Only that previous mode is saved, stored as an int.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Undo
{
	public class TrimSetModeCameraMove : _UndoAction
	{
		public TrimGeneralStageController.TrimMode previousMode;

		protected virtual TrimGeneralStageController trimController(StateManager sm)
		{
			return sm.trimStageController;
		}


		protected override void doLoadFromVis(VisFileReader vfr)
		{
			previousMode = (TrimGeneralStageController.TrimMode)vfr.readInt(getVisHistoryName(0, "Mode"));
		}

		protected override void doSaveToVis(VisFileWriter vfw)
		{
			vfw.write((int)previousMode, getVisHistoryName(0, "Mode"));
		}

		public override void undoAction(StateManager sm)
		{
			// A stored value other than CAMERA, DRAW_CUT or PLANE_CUT matches no case, so undo
			// then leaves the mode unchanged.
			switch (previousMode)
			{
				case TrimGeneralStageController.TrimMode.CAMERA:
					trimController(sm).switchToCameraMove();
					break;

				case TrimGeneralStageController.TrimMode.DRAW_CUT:
					trimController(sm).switchToDrawCut();
					break;

				case TrimGeneralStageController.TrimMode.PLANE_CUT:
					trimController(sm).switchToPlaneCut();
					break;
			}
		}

		public override void doAction(StateManager sm)
		{
			trimController(sm).switchToCameraMove();
		}
	}
}
