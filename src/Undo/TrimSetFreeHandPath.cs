/*
 * Records a change to the trim stage's freehand loop, keeping each 2D point list with the
 * world-to-screen matrix it belongs to. Undo and redo both go through setFreeHandLoopAndColorize
 * with an empty completion callback.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;
using g3;

namespace Undo
{
	public class TrimSetFreeHandPath : _UndoAction
	{
		public List<Vector2d> previousVectors;
		/// <summary>
		/// Undo passes this matrix together with previousVectors, so the two must describe the same
		/// loop state.
		/// </summary>
		public Matrix4x4 previousWorldToScreenMatrix;
		public List<Vector2d> vectors;
		public Matrix4x4 worldToScreenMatrix;

		protected virtual TrimGeneralStageController trimController(StateManager sm)
		{
			return sm.trimStageController;
		}


		/// <summary>
		/// The slot order is old list, old matrix, new list, new matrix, and it must match
		/// doSaveToVis.
		/// </summary>
		protected override void doLoadFromVis(VisFileReader vfr)
		{
			previousVectors = vfr.readListVector2d(getVisHistoryName(0, "ListVector2d"));
			previousWorldToScreenMatrix = vfr.readMatrix4x4(getVisHistoryName(1, "Matrix4x4"));
			vectors = vfr.readListVector2d(getVisHistoryName(2, "ListVector2d"));
			worldToScreenMatrix = vfr.readMatrix4x4(getVisHistoryName(3, "Matrix4x4"));
		}

		protected override void doSaveToVis(VisFileWriter vfw)
		{
			vfw.write(previousVectors, getVisHistoryName(0, "ListVector2d"));
			vfw.write(previousWorldToScreenMatrix, getVisHistoryName(1, "Matrix4x4"));
			vfw.write(vectors, getVisHistoryName(2, "ListVector2d"));
			vfw.write(worldToScreenMatrix, getVisHistoryName(3, "Matrix4x4"));
		}

		public override void undoAction(StateManager sm)
		{
			trimController(sm).setFreeHandLoopAndColorize(previousVectors, previousWorldToScreenMatrix, () => { });
		}

		public override void doAction(StateManager sm)
		{
			trimController(sm).setFreeHandLoopAndColorize(vectors, worldToScreenMatrix, () => { });
		}
	}
}
