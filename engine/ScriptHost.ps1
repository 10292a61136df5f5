<#
.SYNOPSIS
    Runs one tool script for the Dordatra window, in this console, and reports what it does as JSON events.

.DESCRIPTION
    The window (Engine/ScriptRun.cs) starts this host with:
      -Pipe            the event pipe; the window is the server, this host writes one JSON line per event.
      -Script          full path of the tool script to run.
      -Probes          base64 of UTF-8 JSON [{"fn":"<function>","kind":"<event t>","vars":["Var","Var.Prop"]}]:
                       on every call of fn the named variables are sent as an event of that kind.
      -ScriptParams    base64 of UTF-8 JSON {"<Name>":"<string>"}: the script's own parameters. "true" turns a switch on,
                       "@cred:<user>|<label>" is a sign-in asked before the script starts, a [string[]] is split at
                       commas. Names the script does not declare are left out, with a note.
      -TestCredentials base64 of UTF-8 JSON [{"Name":"…","Value":"…"}] (self-test): a sign-in the window answers with {}
                       takes the first Value whose Name is in its message (any case) or is the @cred parameter's name;
                       a Value "user|password" also names the user, else the user is the one the prompt suggested.
      -ReplyPipe       the window's answers to sign-ins, one JSON line per request:
                       {"password":"<DPAPI hex>","user":"…"}, {"cancel":true} or {}.
      -ShareCreds      base64 of the regex of the shared vCenter account prompt; such sign-ins are marked "share":true.
    Every event carries "t" and "at" (HH:mm:ss). The script's Write-Host, output, information, warnings and errors are
    sent as w, out, info, warn and err and echoed to this console. Read-Host, Out-GridView and Get-Credential are
    stood in for here: the first two still read their answer from this console. Works under Windows PowerShell 5.1
    and PowerShell 7. The exit code is the script's, 1 when a terminating error ended it.
#>
param(
    [string]$Pipe,
    [string]$Script,
    [string]$Probes = '',
    [string]$ScriptParams = '',
    [string]$TestCredentials = '',
    [string]$ReplyPipe = '',
    [string]$ShareCreds = ''
)

$utf8 = New-Object System.Text.UTF8Encoding $false

function ConvertFrom-Base64Text([string]$Text) {
    $utf8.GetString([Convert]::FromBase64String($Text))
}

$eventPipe = New-Object System.IO.Pipes.NamedPipeClientStream '.', $Pipe, ([System.IO.Pipes.PipeDirection]::Out)
$eventPipe.Connect(60000)
$eventWriter = New-Object System.IO.StreamWriter $eventPipe, $utf8
$eventWriter.NewLine = "`n"
$eventWriter.AutoFlush = $true

$replyReader = $null
if ($ReplyPipe) {
    $answerPipe = New-Object System.IO.Pipes.NamedPipeClientStream '.', $ReplyPipe, ([System.IO.Pipes.PipeDirection]::In)
    $answerPipe.Connect(60000)
    $replyReader = New-Object System.IO.StreamReader $answerPipe, $utf8
}

$testCreds = @()
if ($TestCredentials) { $testCreds = ConvertFrom-Json (ConvertFrom-Base64Text $TestCredentials) }
$sharePattern = ''
if ($ShareCreds) { $sharePattern = ConvertFrom-Base64Text $ShareCreds }

function Send-HostEvent([string]$Type, [hashtable]$Fields = @{}) {
    $e = [ordered]@{ t = $Type; at = (Get-Date).ToString('HH:mm:ss') }
    foreach ($k in $Fields.Keys) { $e[$k] = $Fields[$k] }
    $eventWriter.WriteLine(($e | ConvertTo-Json -Compress -Depth 6))
}

function Request-SignIn([string]$Message, [string]$User, [string]$ParamName = '') {
    Set-StrictMode -Off
    $fields = @{ m = $Message; user = $User }
    if ($sharePattern -and $Message -match $sharePattern) { $fields.share = $true }
    Send-HostEvent 'signin' $fields
    $line = $null
    if ($replyReader) { $line = $replyReader.ReadLine() }
    # With the window gone there is no one to answer: that counts as cancelled.
    if (-not $line) { return $null }
    $reply = ConvertFrom-Json $line
    if ($reply.cancel) { return $null }
    if ($null -ne $reply.password) {
        # An empty blob means no password was given.
        $secure = New-Object System.Security.SecureString
        if ($reply.password) { $secure = ConvertTo-SecureString $reply.password }
        return New-Object System.Management.Automation.PSCredential ([string]$reply.user), $secure
    }
    foreach ($c in $testCreds) {
        if ($Message.IndexOf($c.Name, [StringComparison]::OrdinalIgnoreCase) -ge 0 -or ($ParamName -and $c.Name -eq $ParamName)) {
            Send-HostEvent 'note' @{ x = "The sign-in '$Message' was answered from the test credentials ($($c.Name))." }
            $password = $c.Value
            if ($password.Contains('|')) { $User, $password = $password.Split('|', 2) }
            return New-Object System.Management.Automation.PSCredential $User, (ConvertTo-SecureString $password -AsPlainText -Force)
        }
    }
    $native = @{ Message = $Message }
    if ($User) { $native.UserName = $User }
    Send-HostEvent 'cred' @{ m = $Message; console = ($PSVersionTable.PSVersion.Major -ge 6) }
    try { Microsoft.PowerShell.Security\Get-Credential @native } finally { Send-HostEvent 'credDone' }
}

# The stand-ins the script calls in place of the cmdlets. They run inside the script's scopes, so each turns off any
# strict mode the script set for itself.

function Read-Host {
    [CmdletBinding()]
    param([Parameter(Position = 0)][object]$Prompt, [switch]$AsSecureString, [switch]$MaskInput)
    Set-StrictMode -Off
    Send-HostEvent 'ask' @{ p = "$Prompt"; secure = [bool]($AsSecureString -or $MaskInput) }
    try { Microsoft.PowerShell.Utility\Read-Host @PSBoundParameters } finally { Send-HostEvent 'answered' }
}

# Write-Host's own record holds the console's colour when no colour was asked for, so the colour asked for is kept here.
$askedColour = @{ Value = $null }
function Write-Host {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline = $true, ValueFromRemainingArguments = $true)][object]$Object, [switch]$NoNewline, [object]$Separator, [ConsoleColor]$ForegroundColor, [ConsoleColor]$BackgroundColor)
    process {
        Set-StrictMode -Off
        $askedColour.Value = ''
        if ($PSBoundParameters.ContainsKey('ForegroundColor')) { $askedColour.Value = "$ForegroundColor" }
        try { Microsoft.PowerShell.Utility\Write-Host @PSBoundParameters } finally { $askedColour.Value = $null }
    }
}

function Get-Credential {
    [CmdletBinding()]
    param([Parameter(Position = 0)][object]$Credential, [string]$Message, [string]$UserName, [string]$Title)
    Set-StrictMode -Off
    if ($Credential -is [System.Management.Automation.PSCredential]) { return $Credential }
    if (-not $UserName -and $Credential) { $UserName = "$Credential" }
    Request-SignIn $Message $UserName
}

function Out-GridView {
    [CmdletBinding()]
    param([Parameter(ValueFromPipeline = $true)][object]$InputObject, [string]$Title, [string]$OutputMode = 'None', [switch]$PassThru, [switch]$Wait)
    begin { Set-StrictMode -Off; $items = New-Object System.Collections.ArrayList }
    process { [void]$items.Add($InputObject) }
    end {
        if ($PassThru) { $OutputMode = 'Multiple' }
        $rows = @()
        for ($i = 0; $i -lt $items.Count; $i++) {
            $o = $items[$i]
            $row = [ordered]@{ i = $i + 1; name = "$($o.Name)"; dc = "$($o.Datacenter)"; vc = "$($o.VCenter)" }
            if ($null -ne $o.Hosts) { $row.hosts = [int]$o.Hosts }
            $rows += $row
        }
        Send-HostEvent 'pick' @{ title = $Title; mode = $OutputMode; rows = $rows }
        $table = ($items | Format-Table | Out-String).Trim([char[]]"`r`n")
        # Straight to the console: a Write-Host here would be taken for the script's own.
        $Host.UI.WriteLine("$Title`n$table")
        if ($OutputMode -eq 'None') { return }
        $answer = Microsoft.PowerShell.Utility\Read-Host 'Row number (1 is the first row; blank for none)'
        Send-HostEvent 'answered'
        foreach ($n in "$answer".Split(',')) {
            $k = 0
            if ([int]::TryParse($n.Trim(), [ref]$k) -and $k -ge 1 -and $k -le $items.Count) { $items[$k - 1] }
        }
    }
}

# One record of the script's streams: sent as its event and echoed to this console. Verbose and debug records are only
# echoed.
function Send-ScriptRecord($item) {
    if ($item -is [System.Management.Automation.InformationRecord]) {
        if ($item.Tags -contains 'PSHOST' -and $item.MessageData -is [System.Management.Automation.HostInformationMessage]) {
            $m = $item.MessageData
            # The colour the script's Write-Host asked for. A module's Write-Host is read from its record, where the
            # console's own colour, filled in when none was given, counts as none.
            $colour = $askedColour.Value
            if ($null -eq $colour) {
                $colour = ''
                if ($null -ne $m.ForegroundColor -and [Enum]::IsDefined([ConsoleColor], [int]$m.ForegroundColor) -and $m.ForegroundColor -ne $Host.UI.RawUI.ForegroundColor) { $colour = "$($m.ForegroundColor)" }
            }
            Send-HostEvent 'w' @{ x = "$($m.Message)"; c = $colour; nn = [bool]$m.NoNewLine }
            $echo = @{ Object = $m.Message; NoNewline = [bool]$m.NoNewLine }
            if ($colour) { $echo.ForegroundColor = $m.ForegroundColor }
            Microsoft.PowerShell.Utility\Write-Host @echo
            return
        }
        $x = $item.MessageData
        if ($x -isnot [string]) { $x = ConvertTo-Json $x -Compress -Depth 6 }
        Send-HostEvent 'info' @{ x = $x }
        Microsoft.PowerShell.Utility\Write-Host $x
    }
    elseif ($item -is [System.Management.Automation.WarningRecord]) {
        Send-HostEvent 'warn' @{ x = $item.Message }
        Microsoft.PowerShell.Utility\Write-Host "WARNING: $($item.Message)" -ForegroundColor Yellow
    }
    elseif ($item -is [System.Management.Automation.ErrorRecord]) {
        Send-HostEvent 'err' @{ x = "$item"; fatal = $false }
        Microsoft.PowerShell.Utility\Write-Host "$item" -ForegroundColor Red
    }
    elseif ($item -is [System.Management.Automation.VerboseRecord] -or $item -is [System.Management.Automation.DebugRecord]) {
        Microsoft.PowerShell.Utility\Write-Host $item.Message -ForegroundColor DarkGray
    }
    else {
        $text = ($item | Out-String).Trim([char[]]"`r`n")
        Send-HostEvent 'out' @{ x = $text }
        Microsoft.PowerShell.Utility\Write-Host $text
    }
}

# A breakpoint on the first statement of each probed function: its variables are read after parameter binding.
$probeLines = @{}
function Add-Probes([string]$Path) {
    $ast = [System.Management.Automation.Language.Parser]::ParseFile($Path, [ref]$null, [ref]$null)
    foreach ($p in (ConvertFrom-Json (ConvertFrom-Base64Text $Probes))) {
        $isProbed = { param($a) $a -is [System.Management.Automation.Language.FunctionDefinitionAst] -and $a.Name -eq $p.fn }
        foreach ($fn in $ast.FindAll($isProbed, $true)) {
            $first = $null
            foreach ($block in @($fn.Body.BeginBlock, $fn.Body.ProcessBlock, $fn.Body.EndBlock)) {
                if (-not $first -and $block -and $block.Statements.Count -gt 0) { $first = $block.Statements[0].Extent }
            }
            if (-not $first) { continue }
            $probeLines["$($first.StartLineNumber)"] = $p
            $null = Set-PSBreakpoint -Script $Path -Line $first.StartLineNumber -Column $first.StartColumnNumber -Action {
                Set-StrictMode -Off
                $probe = $probeLines["$($_.Line)"]
                $fields = @{}
                foreach ($var in $probe.vars) {
                    $parts = $var.Split('.')
                    $value = Get-Variable -Name $parts[0] -ValueOnly -ErrorAction SilentlyContinue
                    for ($i = 1; $i -lt $parts.Count -and $null -ne $value; $i++) { $value = $value.($parts[$i]) }
                    $fields[$var] = "$value"
                }
                Send-HostEvent $probe.kind $fields
            }
        }
    }
}

$code = 0
Send-HostEvent 'start' @{ script = [System.IO.Path]::GetFileName($Script); ps = $PSVersionTable.PSVersion.ToString() }
try {
    if (-not (Test-Path -LiteralPath $Script -PathType Leaf)) { throw "The script was not found: $Script" }
    $scriptPath = (Resolve-Path -LiteralPath $Script).ProviderPath
    $splat = @{}
    if ($ScriptParams) {
        $declared = (Get-Command $scriptPath).Parameters
        $given = ConvertFrom-Json (ConvertFrom-Base64Text $ScriptParams)
        foreach ($prop in $given.PSObject.Properties) {
            $name = $prop.Name
            $value = "$($prop.Value)"
            if (-not $declared.ContainsKey($name)) {
                Send-HostEvent 'note' @{ x = "The script has no parameter -$name, so it was left out." }
                continue
            }
            $type = $declared[$name].ParameterType
            if ($value.StartsWith('@cred:')) {
                $user, $label = $value.Substring(6).Split('|', 2)
                $cred = Request-SignIn $label $user $name
                if (-not $cred) { throw "The sign-in '$label' was cancelled, so the script was not started." }
                $splat[$name] = $cred
            }
            elseif ($type -eq [switch]) { if ($value -eq 'true') { $splat[$name] = $true } }
            elseif ($type -eq [bool]) { $splat[$name] = $value -eq 'true' }
            elseif ($type -eq [string[]]) { $splat[$name] = @($value.Split(',') | ForEach-Object { $_.Trim() }) }
            else { $splat[$name] = $value }
        }
    }
    if ($Probes) { Add-Probes $scriptPath }
    $global:LASTEXITCODE = 0
    & $scriptPath @splat *>&1 | ForEach-Object { Send-ScriptRecord $_ }
    $code = $global:LASTEXITCODE
}
catch {
    Send-HostEvent 'err' @{ x = "$_"; fatal = $true }
    Microsoft.PowerShell.Utility\Write-Host "$_" -ForegroundColor Red
    $code = 1
}
Send-HostEvent 'end' @{ code = $code }
$eventWriter.Dispose()
if ($replyReader) { $replyReader.Dispose() }
exit $code
