using System.Collections.Generic;

namespace Migration
{
	/// <summary>
	/// One step of undo-history migration between .vis data versions: it rewrites the loaded actions
	/// and maps the saved active stage onto the stages of the newer version.
	/// </summary>
	public abstract class UndoMigration
	{
		public readonly int fromVersion;
		public readonly int toVersion;

		protected UndoMigration(int fromVersion, int toVersion)
		{
			this.fromVersion = fromVersion;
			this.toVersion = toVersion;
		}

		public abstract void doMigration(StateManager sm, ref List<_UndoAction> actions);

		public abstract void migrateActiveStage(StateManager sm, ref StateManager.ActiveStage inputStage);
	}
}
