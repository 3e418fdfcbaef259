/*
 * Stores a cutting-plane change as a before and after state so it can be replayed, reversed and
 * kept in the vis history. Both directions call setPlaneManually. The previous* and pLinePos*
 * fields serve undo, and the rest serve redo.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Undo
{
	public class TrimSetCuttingPlane : _UndoAction
	{
		/// <summary>
		/// linePos1 and linePos2 are the line endpoints passed with the new plane, and pLinePos1
		/// and pLinePos2 go with the previous plane.
		/// </summary>
		public Vector3 linePos1;
		public Vector3 linePos2;
		public Vector3 planeNormal;
		public Vector3 planePos;
		public Vector3 pLinePos1;
		public Vector3 pLinePos2;
		public Vector3 previousPlaneNormal;
		public Vector3 previousPlanePos;

		protected virtual TrimGeneralStageController trimController(StateManager sm)
		{
			return sm.trimStageController;
		}


		protected override void doLoadFromVis(VisFileReader vfr)
		{
			previousPlanePos = vfr.readVector3(getVisHistoryName(0, "Vector3"));
			planePos = vfr.readVector3(getVisHistoryName(1, "Vector3"));
			previousPlaneNormal = vfr.readVector3(getVisHistoryName(2, "Vector3"));
			planeNormal = vfr.readVector3(getVisHistoryName(3, "Vector3"));
			pLinePos1 = vfr.readVector3(getVisHistoryName(4, "Vector3"));
			linePos1 = vfr.readVector3(getVisHistoryName(5, "Vector3"));
			pLinePos2 = vfr.readVector3(getVisHistoryName(6, "Vector3"));
			linePos2 = vfr.readVector3(getVisHistoryName(7, "Vector3"));
		}

		/// <summary>
		/// Old and new values alternate, so slot 0 is previousPlanePos and slot 1 is planePos.
		/// doLoadFromVis must read the same eight slots in the same order.
		/// </summary>
		protected override void doSaveToVis(VisFileWriter vfw)
		{
			vfw.write(previousPlanePos, getVisHistoryName(0, "Vector3"));
			vfw.write(planePos, getVisHistoryName(1, "Vector3"));
			vfw.write(previousPlaneNormal, getVisHistoryName(2, "Vector3"));
			vfw.write(planeNormal, getVisHistoryName(3, "Vector3"));
			vfw.write(pLinePos1, getVisHistoryName(4, "Vector3"));
			vfw.write(linePos1, getVisHistoryName(5, "Vector3"));
			vfw.write(pLinePos2, getVisHistoryName(6, "Vector3"));
			vfw.write(linePos2, getVisHistoryName(7, "Vector3"));
		}

		public override void undoAction(StateManager sm)
		{
			trimController(sm).setPlaneManually(previousPlanePos, previousPlaneNormal, pLinePos1, pLinePos2);
		}

		public override void doAction(StateManager sm)
		{
			trimController(sm).setPlaneManually(planePos, planeNormal, linePos1, linePos2);
		}
	}
}
