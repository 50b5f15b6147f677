/*
 * Keeps a window owned by the given process stacked just above the desktop surface, and lifts it
 * into the topmost band while the desktop has the foreground. Main checks the handle and process
 * id from its arguments and tags the window with a property so other instances treat it as a peer.
 * It then calls Position once, installs out-of-context WinEvent hooks and runs a message loop that
 * also repositions every 200 ms. Hooks and timer both lead to Position, which rescans the z-order
 * on each call, while raisedForDesktop carries state between calls. The loop ends when standard
 * input closes, the owner exits or the window stops being owned by it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal static class DockLayer {
  const string SurfaceMarker = "PetDock.DesktopSurface";
  /// <summary>
  /// SetWindowPos flags that keep size and position and do not activate the window, so each call
  /// only changes z-order.
  /// </summary>
  const uint ReorderOnly = 0x213;
  static readonly IntPtr TopmostBand = new IntPtr(-1);
  /// <summary>
  /// Written by the input reader thread and read by the main loop and hook handler, hence volatile.
  /// </summary>
  static volatile bool stopping;
  /// <summary>
  /// Kept between Position calls, so once raised the window stays raised while focus passes from
  /// the desktop to a peer surface.
  /// </summary>
  static bool raisedForDesktop;

  [DllImport("user32.dll")] static extern bool IsWindow(IntPtr window);
  [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
  [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
  [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr window, uint command);
  [DllImport("user32.dll")] static extern IntPtr GetTopWindow(IntPtr window);
  [DllImport("user32.dll")] static extern IntPtr GetShellWindow();
  [DllImport("user32.dll")] static extern IntPtr GetDesktopWindow();
  [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern bool SetProp(IntPtr window, string name, IntPtr value);
  [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern IntPtr GetProp(IntPtr window, string name);
  [DllImport("user32.dll", EntryPoint="GetWindowLongPtrW")] static extern IntPtr GetWindowLongPtr(IntPtr window, int index);
  [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int GetClassName(IntPtr window, StringBuilder name, int count);
  [DllImport("user32.dll", SetLastError=true)] static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
  [DllImport("user32.dll")] static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module, WinEventProc callback, uint process, uint thread, uint flags);
  [DllImport("user32.dll")] static extern bool UnhookWinEvent(IntPtr hook);
  [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr window, uint flags);
  [DllImport("user32.dll")] static extern bool PeekMessage(out Message message, IntPtr window, uint min, uint max, uint remove);
  [DllImport("user32.dll")] static extern bool TranslateMessage(ref Message message);
  [DllImport("user32.dll")] static extern IntPtr DispatchMessage(ref Message message);
  [DllImport("user32.dll")]
  static extern uint MsgWaitForMultipleObjectsEx(uint count, IntPtr handles, uint milliseconds, uint mask, uint flags);
  [DllImport("dwmapi.dll")]
  static extern int DwmSetWindowAttribute(IntPtr window, uint attribute, ref int value, int size);
  delegate void WinEventProc(IntPtr hook, uint kind, IntPtr window, int objectId,
    int childId, uint thread, uint time);
  [StructLayout(LayoutKind.Sequential)]
  struct Point { public int X, Y; }
  [StructLayout(LayoutKind.Sequential)]
  struct Message {
    public IntPtr Window;
    public uint Id;
    public IntPtr WParam;
    public IntPtr LParam;
    public uint Time;
    public Point Point;
  }

  /// <summary>
  /// Fails for destroyed handles and for handles reused by another process.
  /// </summary>
  static bool Owned(IntPtr window, uint process) {
    uint actual;
    return IsWindow(window) && GetWindowThreadProcessId(window, out actual) != 0 && actual == process;
  }

  /// <summary>
  /// The shell window counts directly; otherwise only Progman or WorkerW windows of the shell's own
  /// process count.
  /// </summary>
  static bool DesktopSurface(IntPtr window, IntPtr shell, uint shellProcess) {
    if (window == IntPtr.Zero) return false;
    if (window == shell) return true;
    if (shellProcess == 0) return false;
    uint actual; GetWindowThreadProcessId(window, out actual);
    if (actual != shellProcess) return false;
    var name = new StringBuilder(32); GetClassName(window, name, name.Capacity);
    var match = name.ToString();
    return match == "Progman" || match == "WorkerW";
  }

  /// <summary>
  /// A peer is a window tagged by another instance: the property holds a process id in uint range,
  /// and the window must still belong to it.
  /// </summary>
  static bool PeerSurface(IntPtr window) {
    if (window == IntPtr.Zero) return false;
    long raw = GetProp(window, SurfaceMarker).ToInt64();
    return raw > 0 && raw <= uint.MaxValue && Owned(window, (uint)raw);
  }

  static IntPtr Foreground() { return GetForegroundWindow(); }

  /// <summary>
  /// Reads the extended style and tests the topmost bit.
  /// </summary>
  static bool Topmost(IntPtr window) {
    return (GetWindowLongPtr(window,-20).ToInt64()&0x8)!=0;
  }

  /// <summary>
  /// Walks the z-order from the top down to the first visible desktop surface, skipping hidden,
  /// minimized and peer windows. `under` and `topmostUnder` end as the lowest ordinary and topmost
  /// windows above the desktop. The own* flags record whether such a window sits below ours.
  /// Example: A (topmost), B, ours, C, Progman gives topmostUnder=A, under=C, ownUnder=true, so
  /// ours is moved right after C, just above the desktop.
  /// </summary>
  static bool Position(IntPtr window, bool initial) {
    IntPtr shell=GetShellWindow();
    uint shellProcess; GetWindowThreadProcessId(shell,out shellProcess);
    IntPtr under=IntPtr.Zero, topmostUnder=IntPtr.Zero;
    bool ownFound=false, ownUnder=false, ownTopmostUnder=false, desktop=false,
      desktopTopmost=false;
    int scanned=0;
    // The 4096 cap bounds the walk if the list changes during it.
    for(IntPtr next=GetTopWindow(IntPtr.Zero); next!=IntPtr.Zero && scanned++<4096;
        next=GetWindow(next,2)) {
      if(next==window) ownFound=true;
      else if(IsWindowVisible(next) && !IsIconic(next)) {
        if(DesktopSurface(next,shell,shellProcess)) {
          desktop=true; desktopTopmost=Topmost(next); break;
        } else if(!PeerSurface(next)) {
          if(Topmost(next)) { topmostUnder=next; ownTopmostUnder|=ownFound; }
          else { under=next; ownUnder|=ownFound; }
        }
      }
    }
    bool topmost=Topmost(window);
    IntPtr sampled=Foreground();
    // Raising needs the desktop found in the scan, and focus on the desktop or, once already
    // raised, on a peer.
    raisedForDesktop=desktop && (DesktopSurface(sampled,shell,shellProcess)
      || (raisedForDesktop && PeerSurface(sampled)));
    if(desktopTopmost || raisedForDesktop) {
      // Already topmost with no topmost window below it above the desktop, so nothing needs to
      // change.
      if(topmost && ownFound && !ownTopmostUnder) return true;
      if(!SetWindowPos(window,TopmostBand,0,0,0,0,ReorderOnly)) return false;
      // Goes into the topmost band first, then just below the lowest topmost window, keeping it at
      // the bottom of that band.
      return topmostUnder==IntPtr.Zero || SetWindowPos(window,topmostUnder,0,0,0,0,ReorderOnly);
    }
    // On later calls, skip when nothing ordinary is below ours and ours is not above a desktop it
    // was never found before.
    if(!initial && !ownUnder && !topmost && (!desktop || ownFound)) return true;
    // No desktop in the scan and no ordinary window: send to the bottom.
    if(!desktop && under==IntPtr.Zero) under=new IntPtr(1);
    // Otherwise a topmost window with nothing to follow drops out of the topmost band.
    if(topmost && under==IntPtr.Zero) under=new IntPtr(-2);
    return SetWindowPos(window,under,0,0,0,0,ReorderOnly);
  }

  /// <summary>
  /// Exit codes: 2 bad arguments, 3 window not owned by the process, 4 tagging or positioning
  /// failed, 5 exception, 0 normal stop.
  /// </summary>
  static int Main(string[] args) {
    if(args.Length!=2) return 2;
    IntPtr window; uint process;
    if(!long.TryParse(args[0],out long raw) ||
        !uint.TryParse(args[1],out process)) return 2;
    window=new IntPtr(raw);
    if(!Owned(window,process)) return 3;
    // The process id is stored as the marker value, which PeerSurface checks against the window's
    // owner.
    if (!SetProp(window,SurfaceMarker,new IntPtr(process))) return 4;
    int enabled=1;
    // Asks DWM to disable transition animations and to exclude the window from peek; the HRESULTs
    // are only reported in the READY line.
    int transitionsDisabled =
      DwmSetWindowAttribute(window,3,ref enabled,sizeof(int));
    int peekExcluded =
      DwmSetWindowAttribute(window,12,ref enabled,sizeof(int));
    try {
      using(Process owner=Process.GetProcessById((int)process)) {
        // Closing standard input is the stop signal; the thread is a background thread so it
        // cannot keep the process alive.
        Thread inputReader=new Thread(delegate() {
          do {} while(Console.ReadLine()!=null);
          stopping=true;
        }){ IsBackground=true };
        inputReader.Start();
        if(!Position(window,true)) return 4;
        bool correcting=false;
        const uint foregroundEvent=0x03, objectShow=0x8002, objectReorder=0x8004;
        WinEventProc handler=delegate(IntPtr hook,uint kind,IntPtr changed,
            int objectId,int childId,uint thread,uint time) {
          // `correcting` blocks re-entry while Position is running.
          if(correcting || stopping || !Owned(window,process) || !IsWindowVisible(window)) return;
          if(kind==objectReorder) {
            // Reorder events count only for the window or client object of the desktop, a null
            // window or a root window; other kinds need a root window's own object.
            if((objectId!=0 && objectId!=-4) || childId!=0) return;
            if(changed!=IntPtr.Zero && changed!=GetDesktopWindow()
                && GetAncestor(changed,2)!=changed) return;
          } else if (kind!=foregroundEvent && (objectId!=0 || childId!=0 || changed==IntPtr.Zero
              || GetAncestor(changed,2)!=changed)) return;
          correcting=true;
          try { Position(window,false); } finally { correcting=false; }
        };
        // Creates this thread's message queue before hooking, since out-of-context events are
        // delivered through it.
        PeekMessage(out _,IntPtr.Zero,0,0,0);
        IntPtr foregroundHook=SetWinEventHook(foregroundEvent,foregroundEvent,
          IntPtr.Zero,handler,0,0,0);
        IntPtr positionHook=SetWinEventHook(objectShow,objectReorder,IntPtr.Zero,handler,
          0,0,0);
        // Without both hooks the loop polls with a shorter wait.
        bool events=foregroundHook!=IntPtr.Zero && positionHook!=IntPtr.Zero;
        if(!Position(window,false)) return 4;
        // The parent reads this line to know positioning is in place and which mode is active.
        Console.WriteLine((events?"READY EVENTS":"READY POLL")+" DWM="
          +transitionsDisabled+","+peekExcluded);
        Console.Out.Flush();
        Stopwatch clock=Stopwatch.StartNew();
        try {
          while(!stopping && !owner.HasExited && Owned(window,process)) {
            while(PeekMessage(out Message message,IntPtr.Zero,0,0,1)) {
              TranslateMessage(ref message);
              DispatchMessage(ref message);
            }
            if(clock.ElapsedMilliseconds>=200) {
              if(IsWindowVisible(window)) Position(window,false);
              clock.Restart();
            }
            // Wakes on any queued input or after the timeout.
            MsgWaitForMultipleObjectsEx(0,IntPtr.Zero,(uint)(events?200:50),0x04FF,4);
          }
        } finally {
          if(foregroundHook!=IntPtr.Zero) UnhookWinEvent(foregroundHook);
          if(positionHook!=IntPtr.Zero) UnhookWinEvent(positionHook);
          // Keeps the delegate from being collected while native hooks still point at it.
          GC.KeepAlive(handler);
        }
      }
    } catch {
      // Any exception, such as an owner process that has already exited, ends with code 5.
      return 5;
    }
    return 0;
  }
}
