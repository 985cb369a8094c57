using System.Globalization;
using System.Runtime.InteropServices;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Low-level Active Directory reading over the built-in ADSI LDAP provider, driven through COM late
/// binding. Every watch that reads AD goes through here.
/// </summary>
public static class AdsiDirectory
{
  private const int PageSize = 500;

  /// <summary>Active Directory named where there is no directory to read. A watch must fail with a
  /// reason rather than quietly asserting that every computer and account still exists.</summary>
  public const string NotJoined = "This PC isn't joined to a domain, so there is no Active Directory for it to read.";

  [DllImport("activeds.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
  private static extern int ADsGetObject([MarshalAs(UnmanagedType.LPWStr)] string path, ref Guid riid, [MarshalAs(UnmanagedType.IDispatch)] out object obj);

  /// <summary>Whether this PC is a domain member at all. ADSI resolves any LDAP path the moment it is
  /// opened, so on a workgroup machine it falls back to a broadcast that can stall a pass for minutes.</summary>
  public static bool IsDomainJoined()
  {
    IntPtr name = IntPtr.Zero;
    // A failed call counts as not joined. The buffer is freed whenever the API handed one back,
    // whatever the outcome.
    try { return NetGetJoinInformation(null, out name, out int status) == 0 && status == NetSetupDomainName; }
    finally { if (name != IntPtr.Zero) NetApiBufferFree(name); }
  }

  [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
  private static extern int NetGetJoinInformation(string? server, out IntPtr name, out int status);

  [DllImport("netapi32.dll")]
  private static extern int NetApiBufferFree(IntPtr buffer);

  private const int NetSetupDomainName = 3;

  /// <summary>
  /// Runs a subtree search over the current domain and returns up to <paramref name="maxRows"/> rows,
  /// each holding the attributes asked for in <paramref name="attributes"/>, in that order. A missing
  /// attribute comes back as <c>null</c> rather than failing the whole search.
  ///
  /// <paramref name="domainController"/> is optional: blank lets Windows find one, which is what a
  /// watch wants. Every value read crosses the COM boundary as a <c>DBNull</c>/array mix, so this
  /// method flattens it into plain .NET values before anything else sees it.
  /// </summary>
  public static AdRows Search(string? domainController, string filter, string[] attributes, int maxRows)
  {
    /* No domain, no directory: fail before COM gets to improvise. */
    if (!IsDomainJoined()) throw new WatchCheckException(NotJoined);

    string server = string.IsNullOrEmpty(domainController) ? string.Empty : domainController + "/";
    object? root = null;
    dynamic? connection = null;
    dynamic? command = null;
    dynamic? recordset = null;
    try
    {
      /* Which domain to search has to come from the directory itself. */
      string defaultNamingContext = DefaultNamingContext(server, out root);

      /* Resolve the ADO classes by ProgID: the project makes no COM reference. */
      Type connectionType = Type.GetTypeFromProgID("ADODB.Connection")
        ?? throw new WatchCheckException(@"The Windows data-access component (ADO) isn't available on this PC, so Active Directory can't be read.");
      Type commandType = Type.GetTypeFromProgID("ADODB.Command")
        ?? throw new WatchCheckException(@"The Windows data-access component (ADO) isn't available on this PC, so Active Directory can't be read.");
      connection = Activator.CreateInstance(connectionType)!;
      connection.Provider = "ADsDSOObject";
      connection.Open("Active Directory Provider");

      command = Activator.CreateInstance(commandType)!;
      command.ActiveConnection = connection;
      // Paging lets a search return more rows than the server hands back in one unpaged reply.
      command.Properties.Item("Page Size").Value = PageSize;
      TrySet(command, "Timeout", 60);
      // The rows are read once, front to back, so the provider doesn't need to keep them for
      // revisiting.
      TrySet(command, "Cache Results", false);
      // ADSI paths use "/" as a separator, so any "/" inside the distinguished name is escaped as
      // "\/". The server prefix already ends in its own "/".
      command.CommandText = $"<LDAP://{server}{defaultNamingContext.Replace("/", @"\/")}>;{filter};{string.Join(",", attributes)};subtree";

      recordset = command.Execute();
      List<object?[]> result = [];
      bool truncated = false;

      while (!recordset.EOF)
      {
        // The limit is checked before a row is read, so truncated means at least one more row
        // existed. With maxRows 100 and exactly 100 matches, truncated stays false. With maxRows
        // 0, the first row sets it and nothing is returned.
        if (result.Count >= maxRows) { truncated = true; break; }

        object?[] row = new object?[attributes.Length];
        for (int i = 0; i < row.Length; i++)
        {
          // Fields are read by position, so row[i] lines up with attributes[i] only because the
          // command text lists them in that same order.
          object? value = recordset.Fields.Item(i).Value;
          row[i] = ToManaged(value);
        }
        result.Add(row);
        recordset.MoveNext();
      }

      return new AdRows(result, truncated);
    }
    catch (COMException ex) { throw Translate(ex, domainController); }
    catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is COMException inner) { throw Translate(inner, domainController); }
    catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException ex)
    {
      /* Ours, not COM's: the directory sent something this watch doesn't know how to read. */
      throw new WatchCheckException("Active Directory sent an answer this watch doesn't understand: " + WatchText.Clip(ex.Message, 160));
    }
    finally
    {
      /* Closing is what stops a forgotten connection from counting against the domain controller's
       * concurrent-connection ceilings. */
      Close(recordset);
      // Close runs before Release because Close only catches COMException and binder errors.
      // Calling it on an already released object would throw out of the finally block.
      Close(connection);
      Release(recordset);
      Release(command);
      Release(connection);
      // root is an out parameter, so it is already assigned once the bind succeeds. It is released
      // here even when DefaultNamingContext throws afterwards.
      Release(root);
    }
  }

  /// <summary>
  /// The distinguished name of the domain itself, taken from the directory's own
  /// <c>defaultNamingContext</c> attribute rather than guessed from the computer name or the domain
  /// DNS suffix - neither of which is the same thing.
  ///
  /// Guarded because it anchors the search for every AD watch: a value that is empty, too long, or
  /// holds a character that would break the ADSI command text fails the pass instead.
  /// </summary>
  private static string DefaultNamingContext(string server, out object? root)
  {
    // This is the IID of IDispatch, matching the IDispatch marshalling on ADsGetObject's out
    // parameter.
    Guid iid = new("00020400-0000-0000-C000-000000000046");
    int hr = ADsGetObject("LDAP://" + server + "RootDSE", ref iid, out root);

    // A negative HRESULT means failure. It goes through Translate like any other COM error.
    if (hr < 0 || root is null)
      throw new COMException("ADsGetObject failed", hr);

    object? raw = root.GetType().InvokeMember("Get", System.Reflection.BindingFlags.InvokeMethod,
      binder: null, target: root, args: ["defaultNamingContext"]);
    string dn = Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty;

    /* The value travels into the ADSI command text, so it must not end or split that text. */
    if (dn.Length == 0 || dn.Length > 500 || dn.IndexOfAny(['<', '>', ';']) >= 0)
      throw new WatchCheckException("The domain controller didn't say which domain it serves.");
    return dn;
  }

  /// <summary>Sets an ADO Properties collection item, swallowing the one thing that legitimately goes
  /// wrong with this provider: it doesn't implement every optimization property, and rejects some.
  /// None of these tunings is load-bearing - a provider that refuses one just runs without it.</summary>
  private static void TrySet(dynamic command, string name, object value)
  {
    try { command.Properties.Item(name).Value = value; }
    catch (COMException) { /* Provider doesn't support this optimization; run with the default. */ }
  }

  /// <summary>
  /// Converts one LDAP value into a plain .NET value. <c>DBNull</c> becomes <c>null</c>, and a
  /// multi-valued attribute, which arrives as an array, becomes an <c>object[]</c> with the same
  /// conversion applied to each item.
  /// </summary>
  private static object? ToManaged(object? value)
  {
    if (value is null || value is DBNull) return null;

    if (value is Array array)
    {
      List<object?> items = new(array.Length);
      // Items only have DBNull mapped to null; nested arrays pass through unchanged. A byte[]
      // attribute also lands in this branch and comes back as an object[] of boxed bytes.
      foreach (object? item in array)
        items.Add(item is DBNull ? null : item);
      return items.ToArray();
    }

    return value;
  }

  private static void Close(object? recordsetOrConnection)
  {
    if (recordsetOrConnection is null) return;
    try { ((dynamic)recordsetOrConnection).Close(); }
    catch (COMException) { /* Already closed, or never opened - either way nothing to leak. */ }
    catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { /* Not closable at all. */ }
  }

  private static void Release(object? com)
  {
    if (com is null || !Marshal.IsComObject(com)) return;
    // FinalReleaseComObject drops every reference the runtime wrapper holds. Errors from an
    // already released wrapper are ignored.
    try { Marshal.FinalReleaseComObject(com); } catch (Exception ex) when (ex is InvalidComObjectException or ArgumentException) { }
  }

  /// <summary>Translates the COM error codes an LDAP query actually raises into something a watch can
  /// show a person, rather than letting a raw HRESULT surface as the pass's point of failure.</summary>
  private static WatchCheckException Translate(COMException ex, string? domainController)
  {
    string where = string.IsNullOrEmpty(domainController) ? "a domain controller" : $"the domain controller '{domainController}'";
    // The cast to uint lets the 0x8... literals match. As an int, these HRESULTs are negative.
    return (uint)ex.HResult switch
    {
      0x8007054B or 0x800706BA or 0x8007203A or 0x8007203B or 0x8007274C or 0x80072751 =>
        new WatchCheckException($"Couldn't reach {where}. Is this PC on the company network (or the VPN)?"),
      0x80070005 or 0x8007052E or 0x8007052F or 0x80072098 =>
        new WatchCheckException($"Active Directory ({where}) refused to let this service read it: {WatchText.Clip(ex.Message, 120)}"),
      _ =>
        new WatchCheckException($"Active Directory couldn't be read: {WatchText.Clip(ex.Message, 200)}"),
    };
  }
}
