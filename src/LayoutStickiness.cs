using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Dordatra.Engine;

/// <summary>
/// Keeps the rows of a panel that a refresh would only build again. A row whose key is unchanged stays the same
/// element, so a click, focus or hover on its buttons is not lost; only rows with a new key are built. WPF, so it
/// sits outside src/Engine.
/// </summary>
public static class LayoutStickiness
{
    /// <summary>The rows each panel shows now, with their keys.</summary>
    private static readonly ConditionalWeakTable<Panel, List<(string Key, UIElement Row)>> Shown = new();

    /// <summary>Makes <paramref name="panel"/> show one row per key, in that order. <paramref name="makers"/> holds the
    /// builder for the key at the same index; it is called only for a key the panel does not show yet.</summary>
    public static void Apply(Panel panel, IReadOnlyList<string> keys, IReadOnlyList<Func<UIElement>> makers, Action? updateLayout = null)
    {
        if (keys.Count != makers.Count) throw new ArgumentException("Each key needs one maker.", nameof(makers));
        var was = Shown.GetOrCreateValue(panel);
        if (was.Select(r => r.Key).SequenceEqual(keys)) return;
        // Matched by key rather than by place, so a row added above does not rebuild every row below it.
        var left = new List<(string Key, UIElement Row)>(was);
        var now = new List<(string Key, UIElement Row)>();
        for (int i = 0; i < keys.Count; i++)
        {
            int at = left.FindIndex(r => r.Key == keys[i]);
            if (at >= 0)
            {
                now.Add(left[at]);
                left.RemoveAt(at);
            }
            else now.Add((keys[i], makers[i]()));
        }
        foreach (var gone in left) panel.Children.Remove(gone.Row);
        // A kept row is moved only when it is out of place, so it mostly stays in the panel throughout.
        for (int i = 0; i < now.Count; i++)
        {
            if (i < panel.Children.Count && panel.Children[i] == now[i].Row) continue;
            panel.Children.Remove(now[i].Row);
            panel.Children.Insert(i, now[i].Row);
        }
        while (panel.Children.Count > now.Count) panel.Children.RemoveAt(now.Count);
        was.Clear();
        was.AddRange(now);
        updateLayout?.Invoke();
    }
}
