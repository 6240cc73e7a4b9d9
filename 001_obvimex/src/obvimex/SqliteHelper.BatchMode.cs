namespace obvimex {
    sealed partial class SqliteHelper {
		/// <summary>
		/// Statement kind of a batch.
		/// </summary>
		public enum BatchMode {
			SELECT,
			INSERT,
			UPDATE,
			DELETE
		}
    }
}
