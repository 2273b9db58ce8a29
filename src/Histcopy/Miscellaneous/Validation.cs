using System.Text.RegularExpressions;

namespace Histcopy.Miscellaneous;

internal static partial class Validation {
    /// <summary>
    /// 値の範囲を検証する（数値）。enum総称クラスがあれば良いのに。。。
    /// </summary>
    /// <param name="value"></param>
    /// <param name="min"></param>
    /// <param name="max"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public static int Range(int value, int min, int max) {
        if (value >= min && value <= max)
            return value;
        else
            throw new Exception();
    }

    /// <summary>
    /// 値の範囲を検証する（数値）
    /// </summary>
    /// <param name="value"></param>
    /// <param name="min"></param>
    /// <param name="max"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public static double Range(double value, double min, double max) {
        if (!(value < min) && !(value > max))
            return value;
        else
            throw new Exception();
    }

    /// <summary>
    /// 日付の書式を検証する。現在日時をその書式で文字列にしたものがファイル名として妥当でなければ例外を投げる。
    /// </summary>
    /// <param name="format"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public static string DateFormat(string format) {
        Validation.FileName(DateTime.Now.ToString(format));
        return format;
    }

    /// <summary>
    /// パス名として妥当かを検証する。パス名に含まれるファイル名を検証する。
    /// </summary>
    /// <param name="pathName"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public static string PathName(string pathName) {
        var length = Validation.PathNameRegex().Match(pathName).ValueSpan.Length;
        if (length == 0 && !OperatingSystem.IsWindows() && pathName.StartsWith('/'))
            length = 1;
        if (length == 0)
            throw new Exception();

        if (pathName.Length > length) {
            var fileNames = pathName[length..].Split(Path.DirectorySeparatorChar);
            var len = fileNames.Length;
            if (fileNames[len - 1].Length == 0)
                len--;

            for (var i = 0; i < len; i++)
                Validation.FileName(fileNames[i]);
        }

        return pathName;
    }

    /// <summary>
    /// パス名の接頭辞を検証するための正規表現
    /// 
    /// ^(\\\\\?\\)?[A-Z]:\\|^\\\\(?!\?)
    /// ^                                先頭
    /// (\\\\\?\\)?                     \\?\ の接頭辞があるかもしれない
    /// [A-Z]:\\                        半角英大文字1つ、:、\ OR
    /// |^\\\\                          先頭
    /// (?!\?)                          \?ではない
    /// </summary>
    /// <returns></returns>
    [GeneratedRegex(@"^(\\\\\?\\)?[A-Z]:\\|^\\\\(?!\?)", RegexOptions.IgnoreCase, "ja-JP")]
    private static partial Regex PathNameRegex();

    /// <summary>
    /// ファイル名として妥当かを検証する。
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public static string FileName(string fileName) {
        if (fileName.Length == 0 || Validation.FileNameRegex().IsMatch(fileName))
            throw new Exception();
        return fileName;
    }

    /// <summary>
    /// ファイル名として妥当かを検証するための正規表現
    /// 
    /// [\x00-\x1f<>:"/\\|?*]|^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9]|CLOCK\$)(\.|$)|[\. ]$
    /// [\x00-\x1f<>:"/\\|?*]            ファイル名で使えない文字
    /// |                               OR
    /// ^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9]|CLOCK\$)  予約されたデバイス名
    /// (\.|$)                          後ろには.だか何もないかでなければならない
    /// |                               OR
    /// [\. ]$                          最後の文字に使えないもの
    /// </summary>
    /// <returns></returns>
    [GeneratedRegex("[\\x00-\\x1f<>:\"/\\\\|?*]|^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9]|CLOCK\\$)(\\.|$)|[\\. ]$", RegexOptions.IgnoreCase, "ja-JP")]
    private static partial Regex FileNameRegex();

    /// <summary>
    /// 正規表現として妥当かを検証する。
    /// </summary>
    /// <param name="pattern"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public static string RegexPattern(string pattern) {
        // 正規表現が正しいか調べる
        _ = new Regex(pattern);

        return pattern;
    }
}
