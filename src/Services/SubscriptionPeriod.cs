/*
 * Estimates a subscription's full length in days from days left alone, keeping a reference total
 * and the last seen days left per subscription id in one JSON file. Each call reads the file under
 * a lock, picks the total, and rewrites the file only on change; Clear deletes it, and the preview
 * flag bypasses the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace TorvaRo.Services;

/// <summary>Полный срок подписки в днях для бейджа «N дней» (зелёная плашка до истечения).
/// Бэкенд отдаёт только days_left, поэтому запоминаем эталонный срок: сначала
/// стандартный срок (30/90/365 и т.п.), не меньший текущего days_left. Ключ — id подписки,
/// а рост days_left (перевыпуск/продление) сбрасывает эталон. Локальный кэш для UI; срок
/// авторитетен на сервере.</summary>
public static class SubscriptionPeriod
{
    private static readonly int[] StandardDays = { 1, 3, 7, 14, 30, 60, 90, 180, 365, 730 };
    private static readonly bool Disabled =
        System.Environment.GetEnvironmentVariable("BELLATOR_UI_PREVIEW") == "1";
    private static readonly object Gate = new();

    private static string FilePath => SecretFile.PathFor("subscription-period.json");

    /// <summary>Эталонный полный срок подписки в днях для бейджа «N дней». Если эталона
    /// ещё нет, ставим наименьший стандартный срок, не меньший текущего days_left (или сам
    /// days_left, если он больше всех стандартных). Если days_left вырос относительно
    /// прошлого наблюдения, эталоном становится новый days_left. Результат не меньше
    /// days_left и не меньше 1.</summary>
    public static int TotalDays(long subscriptionId, int daysLeft)
    {
        // The fallback argument covers values above every entry: daysLeft 45 gives 60, while
        // daysLeft 800 gives 800.
        int std = StandardDays.FirstOrDefault(d => d >= daysLeft, daysLeft);
        if (Disabled) return Math.Max(Math.Max(std, daysLeft), 1);
        lock (Gate)
        {
            JsonObject map;
            try
            {
                // A missing, unparsable or non-object file yields an empty map, so a corrupt cache
                // resets instead of failing.
                map = File.Exists(FilePath)
                    ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject()
                    : new JsonObject();
            }
            catch { map = new JsonObject(); }

            string totalKey = $"total_{subscriptionId}";
            string lastKey = $"last_{subscriptionId}";
            int total = map[totalKey]?.GetValue<int>() ?? 0;
            int last = map[lastKey]?.GetValue<int>() ?? -1;

            // Перевыпуск: days_left вырос — новый срок, старый эталон был бы показом «того же».
            int result = total <= 0 || last < 0 ? std : daysLeft > last ? daysLeft : total;
            // Example: with total 30 and last 12, daysLeft 10 keeps 30, but daysLeft 25 exceeds 12
            // and becomes the total. Zero or negative days left still yields 1.
            result = Math.Max(Math.Max(result, daysLeft), 1);
            // Unchanged values skip the write; write errors are swallowed and the result is still
            // returned.
            if (result != total || daysLeft != last)
            {
                map[totalKey] = result;
                map[lastKey] = daysLeft;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    File.WriteAllText(FilePath, map.ToJsonString());
                }
                catch { }
            }
            return result;
        }
    }

    /// <summary>Снести запомненный срок, когда подписка кончилась или выключена.</summary>
    public static void Clear()
    {
        if (Disabled) return;
        // This drops the stored values for every subscription id, not just one.
        try { File.Delete(FilePath); } catch { }
    }
}
