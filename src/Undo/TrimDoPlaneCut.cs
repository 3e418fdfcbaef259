/*
 * Records a plane cut in the trim stage so it can be replayed or reversed, and keeps its meshes,
 * line points and plane in the vis history. Replaying sets the stored plane and crops with it,
 * then resets the plane to its default. Undoing restores the plane and hands the two stored meshes
 * back to the controller through setOldDmesh.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Undo
{
	public class TrimDoPlaneCut : _UndoAction
	{
		public SMesh lowerMesh;
		public Vector3 planeNormal;
		public Vector3 planePosition;
		public Vector3 point1;
		public Vector3 point2;
		public SMesh upperMesh;

		/// <summary>
		/// Every controller call in this class goes through this virtual method, so a subclass can
		/// apply the same action to another TrimGeneralStageController.
		/// </summary>
		protected virtual TrimGeneralStageController trimController(StateManager sm)
		{
			return sm.trimStageController;
		}


		/// <summary>
		/// Slots 0 to 5 must be read in the same order doSaveToVis writes them, or values land in
		/// the wrong fields.
		/// </summary>
		protected override void doLoadFromVis(VisFileReader vfr)
		{
			lowerMesh = vfr.readSMesh(getVisHistoryName(0, "SMesh"));
			upperMesh = vfr.readSMesh(getVisHistoryName(1, "SMesh"));
			point1 = vfr.readVector3(getVisHistoryName(2, "Vector3"));
			point2 = vfr.readVector3(getVisHistoryName(3, "Vector3"));
			planePosition = vfr.readVector3(getVisHistoryName(4, "Vector3"));
			planeNormal = vfr.readVector3(getVisHistoryName(5, "Vector3"));
		}

		protected override void doSaveToVis(VisFileWriter vfw)
		{
			vfw.write(lowerMesh, getVisHistoryName(0, "SMesh"));
			vfw.write(upperMesh, getVisHistoryName(1, "SMesh"));
			vfw.write(point1, getVisHistoryName(2, "Vector3"));
			vfw.write(point2, getVisHistoryName(3, "Vector3"));
			vfw.write(planePosition, getVisHistoryName(4, "Vector3"));
			vfw.write(planeNormal, getVisHistoryName(5, "Vector3"));
		}

		public override void undoAction(StateManager sm)
		{
			TrimGeneralStageController controller = trimController(sm);
			controller.setPlaneManually(planePosition, planeNormal, point1, point2);
			controller.setOldDmesh(lowerMesh, upperMesh, () => { });
		}

		public override void doAction(StateManager sm)
		{
			TrimGeneralStageController controller = trimController(sm);
			controller.setPlaneManually(planePosition, planeNormal, point1, point2);
			controller.performPlaneCutCrop(() =>
			{
				// Runs only after the crop finishes, clearing both line points to zero.
				controller.setPlaneManually(TrimGeneralStageController.PLANE_DEFAULT_POSITION,
				                            TrimGeneralStageController.PLANE_DEFAULT_NORMAL,
				                            Vector3.zero,
				                            Vector3.zero);
			});
		}
	}
}
