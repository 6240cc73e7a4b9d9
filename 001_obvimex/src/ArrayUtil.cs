/// <summary>
/// Compares two int arrays element by element. The same reference, including two nulls, counts as
/// equal; one null or a length mismatch does not. For example, {1,2} against {1,3} returns false at
/// index 1.
/// </summary>
internal static class ArrayUtil {
    public static bool SameElements(int[] first, int[] second) {
        if (first == second) {
            return true;
        }
        if (first == null || second == null) {
            return false;
        }
        if (first.Length != second.Length) {
            return false;
        }
        for (int i = 0; i < first.Length; i++) {
            if (first[i] != second[i]) {
                return false;
            }
        }
        return true;
    }
}
