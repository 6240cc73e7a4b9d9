namespace obvimex
{
    sealed partial class AuditLogger
    {
        /// <summary>
        /// Status of an entry. The names after Status40 are the callers' kinds, which have no
        /// text of their own.
        /// </summary>
        public enum StatusCode
        {
            Status0, Status1, Status2, Status3, Status4, Status5, Status6, Status7, Status8, Status9,
            Status10, Status11, Status12, Status13, Status14, Status15, Status16, Status17, Status18, Status19,
            Status20, Status21, Status22, Status23, Status24, Status25, Status26, Status27, Status28, Status29,
            Status30, Status31, Status32, Status33, Status34, Status35, Status36, Status37, Status38, Status39,
            Status40,
            Accounting, Applied, Completed, InternalCurrency, Posted, Processed, RECORDDATA, SalesOrder, Success, Transaction
        }

        /// <summary>
        /// Operation of an entry: Order0 adds, Order1 edits, Order2 deletes. The remaining names
        /// have no text of their own.
        /// </summary>
        public enum SortOrder
        {
            Order0, Order1, Order2,
            Add = Order0, Added = Order0, Create = Order0, Created = Order0, Insert = Order0, KEADD = Order0, cmd_Add = Order0,
            Edit = Order1, Edited = Order1, Update = Order1, Updated = Order1, Modify = Order1, Modified = Order1, KEDIT = Order1, cmd_Update = Order1,
            Delete = Order2, Deleted = Order2, Remove = Order2, Removed = Order2, KEDELETE = Order2, cmd_Delete = Order2,
            None, Ascending, Descending, ame, amf, ami
        }

        /// <summary>
        /// Activity of an action entry; the names after HISTORI_HAPUS_BERKAS are the callers'.
        /// </summary>
        public enum ActionKind
        {
            PENYUSUNAN_PAKET_PERKULIAHAN, PENYUSUNAN_MATAKULIAH, PENYUSUNAN_DOSEN, PENYUSUNAN_RESOURCE,
            PEMAKAIAN_PAKET_PELATIHAN, EKSEKUSI_PAKET_PELATIHAN, EVAL_PAKET_PELATIHAN,
            STATUS_DAFTAR_NEW, STATUS_DAFTAR_EDIT, STATUS_DAFTAR_DELETE, HARGA_INFO, HARGA_EDITOR,
            SAVE_CSV_UMUM, SAVE_CSV_AKADEMIK, EXPORT_RTF, STATUS_DAFTAR24_NEW, STATUS_DAFTAR24_EDIT,
            STATUS_DAFTAR24_DELETE, JUMLAH_LOG_AKTIVITAS, HISTORI_SIMPAN_BERKAS, HISTORI_HAPUS_BERKAS,
            Data, DataChange, Insert, ItemMaster, Record, Synchronize, Update
        }

        /// <summary>
        /// Result of a result entry; the names after Result4 are the callers'.
        /// </summary>
        public enum ResultKind
        {
            Result0, Result1, Result2, Result3, Result4,
            Success, amm
        }

        public enum SystemEventKind
        {
            Event0, Event1, Event2, Event3, Event4, Event5, Event6, Event7, Event8, Event9,
            Event10, Event11, Event12, Event13, Event14, Event15, Event16, Event17, Event18, Event19,
            Event20, Event21, Event22, Event23, Event24
        }
    }
}
