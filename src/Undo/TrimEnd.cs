/*
 * Moves from the trim stage to the idle model stage, and back again on undo; nothing is persisted.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Undo
{
	public class TrimEnd : _UndoAction
	{
		protected override void doLoadFromVis(VisFileReader vfr)
		{
		}

		protected override void doSaveToVis(VisFileWriter vfw)
		{
		}

		public override void undoAction(StateManager sm)
		{
			sm.idleModelStageController.endStage();

			sm.trimStageController.beginStage();
			sm.setActiveStage(StateManager.ActiveStage.TRIM);
		}

		public override void doAction(StateManager sm)
		{
			// The stage switch waits for the asynchronous rebuild to finish, while undo switches
			// back at once without rebuilding.
			sm.trimStageController.rebuildAsyncWithCallback(() =>
			{
				sm.trimStageController.endStage();

				sm.idleModelStageController.beginStage();
				sm.setActiveStage(StateManager.ActiveStage.MODEL_IDLE);
			});
		}
	}
}
