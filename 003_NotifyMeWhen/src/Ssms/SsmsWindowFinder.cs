using System.Diagnostics;
using System.Windows.Automation;

namespace NotifyMeWhen.Ssms;

/// <summary>
/// Discovers SSMS query (document) windows by walking the UI Automation tree instead of
/// enumerating top-level windows: all document tabs live in one top-level window, so only the
/// active document's title is an HWND caption. Each SSMS process's windows are matched by pid
/// with a PropertyCondition.
/// </summary>
public static class SsmsWindowFinder
{
  // Maximum depth of the walk that looks for document groups below an SSMS app window.
  private const int MaxDepth = 14;

  /// <summary>All query windows (open .sql tabs) across all running SSMS instances.</summary>
  public static IReadOnlyList<SsmsQueryWindow> FindQueryWindows()
  {
    // Without UI Automation (Mono has none) no SSMS window can be found; the walk below is
    // compiled only when called, so its missing assemblies surface here.
    try { return FindAutomationQueryWindows(); }
    catch (FileNotFoundException) { return []; }
  }

  /// <summary>
  /// NoInlining keeps the UI Automation types in their own method, so a failure to load them is
  /// raised inside the try in FindQueryWindows.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private static IReadOnlyList<SsmsQueryWindow> FindAutomationQueryWindows()
  {
    var found = new List<SsmsQueryWindow>();
    foreach (var (item, title, pid) in EnumerateTabs())
    {
      // A tab without SelectionItemPattern counts as not selected.
      var isSelected = false;
      try
      {
        if (item.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var pattern))
        {
          isSelected = ((SelectionItemPattern)pattern).Current.IsSelected;
        }
      }
      catch (ElementNotAvailableException)
      {
        continue; // tab closed between discovery and the probe
      }

      if (SsmsTitleParser.TryParse(title, isSelected, pid, out var window))
      {
        found.Add(window);
      }
    }
    return found;
  }

  /// <summary>
  /// Current text of the status-bar message in the given tab's window, or null when it can't be
  /// read. Only status-bar texts starting with "Query" are returned.
  /// </summary>
  public static string? TryReadStatusText(string tabTitle)
  {
    // Walks every SSMS tab on each call. The first tab whose title matches exactly (ordinal) wins,
    // even if another instance has the same title.
    foreach (var (item, title, _) in EnumerateTabs())
    {
      if (title != tabTitle)
      {
        continue;
      }

      try
      {
        // Returns null when the tab has no status bar, or when none of its texts start with
        // "Query" (case-insensitive).
        var statusBar = item.FindFirst(TreeScope.Descendants,
          new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.StatusBar));
        if (statusBar is null)
        {
          return null;
        }

        foreach (AutomationElement text in statusBar.FindAll(TreeScope.Descendants,
                   new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text)))
        {
          var name = text.Current.Name;
          if (name.StartsWith("Query", StringComparison.OrdinalIgnoreCase))
          {
            return name;
          }
        }
      }
      catch (ElementNotAvailableException)
      {
        return null;
      }
    }

    return null;
  }

  private static IEnumerable<(AutomationElement Item, string Title, int Pid)> EnumerateTabs()
  {
    // Each Process is disposed once its windows are walked. Because of the yield, that disposal
    // also runs when a caller stops enumerating early.
    foreach (var process in Process.GetProcessesByName("ssms"))
    {
      using (process)
      {
        AutomationElementCollection windows;
        try
        {
          // Only top-level windows owned by this pid are searched.
          windows = AutomationElement.RootElement.FindAll(TreeScope.Children,
            new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id));
        }
        catch (ElementNotAvailableException)
        {
          continue; // the process exited between enumeration and the UIA query
        }

        foreach (AutomationElement appWindow in windows)
        {
          var documentGroups = new List<AutomationElement>();
          CollectDocumentGroups(appWindow, 0, documentGroups);

          foreach (var group in documentGroups)
          {
            AutomationElementCollection tabs;
            try
            {
              tabs = group.FindAll(TreeScope.Children,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem));
            }
            catch (ElementNotAvailableException)
            {
              continue;
            }

            foreach (AutomationElement item in tabs)
            {
              string title;
              try
              {
                title = item.Current.Name;
              }
              catch (ElementNotAvailableException)
              {
                continue;
              }
              // Only the pid is yielded, never the Process, which is disposed afterwards.
              yield return (item, title, process.Id);
            }
          }
        }
      }
    }
  }

  private static void CollectDocumentGroups(AutomationElement parent, int depth, List<AutomationElement> found)
  {
    // Depth 0 is the app window's direct children, so children are inspected up to 15 levels below
    // the app window.
    if (depth > MaxDepth)
    {
      return;
    }

    // The raw view includes elements that the control and content views leave out.
    var walker = TreeWalker.RawViewWalker;
    AutomationElement? child;
    try
    {
      child = walker.GetFirstChild(parent);
    }
    catch (ElementNotAvailableException)
    {
      return;
    }

    while (child is not null)
    {
      try
      {
        var info = child.Current;
        // A matched DocumentGroup is not searched further, so groups nested inside it are not
        // collected.
        if (info.ClassName == "DocumentGroup")
        {
          found.Add(child);
        }
        else if (info.Name != "Object Explorer")
        {
          // The Object Explorer subtree is never walked.
          CollectDocumentGroups(child, depth + 1, found);
        }
        child = walker.GetNextSibling(child);
      }
      catch (ElementNotAvailableException)
      {
        // One vanished sibling ends the walk at this level, and groups already found are kept.
        break; // part of the tree went away mid-walk; keep what we have
      }
    }
  }
}
