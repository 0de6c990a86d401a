/*
 * Parses install.pending into the version, payload folder and delete list that UpdateApplier.Apply
 * works from. Load returns null for a missing file, an empty payload value or a payload folder
 * that does not exist under the update directory, and Apply quarantines the plan in each of these
 * cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BRIDAVEL.Class.Boot;

/// <summary>
/// 承载 install.pending 描述的更新计划。格式是简单的 key=value 文本（UTF-8）：
/// version=...
/// payload=...
/// delete=path1|path2（可选）
/// 无法识别的行直接跳过；payload 未给出或目录不存在时返回 null，
/// 上层按无效计划处理而不是崩溃。
/// </summary>
internal sealed class UpdatePlan
{
    /// <summary>
    /// Program joins this name with the update folder to find the pending plan.
    /// </summary>
    public const string FileName = "install.pending";

    public string Version { get; private set; } = string.Empty;
    public string Payload { get; private set; } = string.Empty;
    /// <summary>
    /// Empty when the file has no delete line. Several delete lines add up into one list.
    /// </summary>
    public IReadOnlyList<string> Delete { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Private, so a plan can only come from Load.
    /// </summary>
    private UpdatePlan()
    {
    }

    /// <summary>
    /// 解析 install.pending。文件缺失、未给出 payload 或 payload 目录不存在时返回 null。
    /// </summary>
    public static UpdatePlan? Load(string pendingPath, string updateDir)
    {
        if (!File.Exists(pendingPath))
            return null;

        var plan = new UpdatePlan();
        var deletes = new List<string>();
        foreach (var rawLine in File.ReadAllLines(pendingPath, Encoding.UTF8))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '#')
                continue;
            var eq = line.IndexOf('=');
            if (eq <= 0)
                continue;
            var key = line.Substring(0, eq).Trim();
            var value = line.Substring(eq + 1).Trim();
            // Keys ignore case and unknown keys are skipped. A repeated version or payload line
            // keeps its last value. Version may stay empty, since it is only logged.
            switch (key.ToLowerInvariant())
            {
                case "version":
                    plan.Version = value;
                    break;
                case "payload":
                    plan.Payload = value;
                    break;
                case "delete":
                    // Example: delete=a.dll| b\c.json | yields a.dll and b\c.json, and empty items
                    // are dropped.
                    foreach (var item in value.Split('|'))
                    {
                        var trimmed = item.Trim();
                        if (trimmed.Length > 0)
                            deletes.Add(trimmed);
                    }
                    break;
            }
        }
        plan.Delete = deletes;

        if (plan.Payload.Length == 0)
            return null;
        // This only checks that the folder exists. Apply separately passes the payload value
        // through IsSafeRelativePath.
        if (!Directory.Exists(Path.Combine(updateDir, plan.Payload)))
            return null;
        return plan;
    }
}
