# Input host of FaberDesk-input-broker.exe: reads one input command a line from standard input
# and answers each with one line on standard output, OK when the input was sent, else ERROR <reason>.
param([switch]$RestrictedInputPolicy, [int]$ClientPid)

Add-Type -Namespace FaberDesk -Name User32 -MemberDefinition @'
[DllImport("user32.dll")] public static extern bool SetCursorPos(int x, int y);
[DllImport("user32.dll")] public static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extraInfo);
[DllImport("user32.dll")] public static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, UIntPtr extraInfo);
[DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
[DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
'@

# mouse_event flags: MOUSEEVENTF_LEFTDOWN, LEFTUP, RIGHTDOWN, RIGHTUP.
$buttonFlags = @{ 'down left' = 0x0002; 'up left' = 0x0004; 'down right' = 0x0008; 'up right' = 0x0010 }

function Send-InputCommand([string]$line) {
  $words = $line.Split(' ')
  [int]$x = 0; [int]$y = 0; [byte]$virtualKey = 0
  $isMove = $words.Count -eq 3 -and $words[0] -ceq 'move' -and [int]::TryParse($words[1], [ref]$x) -and [int]::TryParse($words[2], [ref]$y)
  $isButton = $buttonFlags.Keys -ccontains $line
  $isKey = $words.Count -eq 2 -and ($words[0] -ceq 'keydown' -or $words[0] -ceq 'keyup') -and [byte]::TryParse($words[1], [ref]$virtualKey)
  if (-not ($isMove -or $isButton -or $isKey)) { return 'ERROR invalid command' }
  if ($RestrictedInputPolicy) {
    [uint32]$owner = 0
    [void][FaberDesk.User32]::GetWindowThreadProcessId([FaberDesk.User32]::GetForegroundWindow(), [ref]$owner)
    if ($owner -ne $ClientPid) { return 'ERROR FaberDesk is not in the foreground' }
  }
  if ($isMove) {
    if (-not [FaberDesk.User32]::SetCursorPos($x, $y)) { return 'ERROR SetCursorPos failed' }
  } elseif ($isButton) {
    [FaberDesk.User32]::mouse_event($buttonFlags[$line], 0, 0, 0, [UIntPtr]::Zero)
  } else {
    # KEYEVENTF_KEYUP is 2.
    [FaberDesk.User32]::keybd_event($virtualKey, 0, $(if ($words[0] -ceq 'keyup') { 2 } else { 0 }), [UIntPtr]::Zero)
  }
  return 'OK'
}

while ($null -ne ($line = [Console]::In.ReadLine())) {
  [Console]::Out.WriteLine((Send-InputCommand $line))
  [Console]::Out.Flush()
}
