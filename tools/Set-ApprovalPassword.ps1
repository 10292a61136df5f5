#Requires -RunAsAdministrator
<#
.SYNOPSIS
    Sets the approval password that a run asks for before it starts. An approver runs this once, as administrator.
.DESCRIPTION
    Writes %ProgramData%\CP Midrange Patching Tool\approval.json: a PBKDF2-HMAC-SHA256 hash of the password (over its
    UTF-8 bytes), its salt and work factor, when it was set, and the approver group for the record. The password itself
    is not stored. The folder and the file are owned by Administrators; only Administrators and SYSTEM may change them,
    and other users may only read them. Runs under Windows PowerShell 5.1 and PowerShell 7.
.PARAMETER ApproverGroup
    The approver group kept in the file for the record.
.PARAMETER Iterations
    The PBKDF2 work factor, 100000 to 10000000.
.PARAMETER Force
    Replace a password that is already set.
#>
param(
    [string]$ApproverGroup = 'DORDATRA-Upgrade-Approvers',
    [ValidateRange(100000, 10000000)][int]$Iterations = 600000,
    [switch]$Force
)

$ErrorActionPreference = 'Stop'

$folder = Join-Path $env:ProgramData 'CP Midrange Patching Tool'
$file = Join-Path $folder 'approval.json'
if ((Test-Path -LiteralPath $file) -and -not $Force) {
    Write-Host "An approval password is already set ($file). Run this again with -Force to replace it." -ForegroundColor Yellow
    exit 1
}

function Get-Plain([securestring]$secure) {
    $ptr = [Runtime.InteropServices.Marshal]::SecureStringToBSTR($secure)
    try { [Runtime.InteropServices.Marshal]::PtrToStringBSTR($ptr) }
    finally { [Runtime.InteropServices.Marshal]::ZeroFreeBSTR($ptr) }
}

$first = Read-Host -Prompt 'New approval password' -AsSecureString
$second = Read-Host -Prompt 'The same password again' -AsSecureString
$plain = Get-Plain $first
if ($plain.Length -eq 0) { Write-Host 'No password was typed. Nothing was changed.' -ForegroundColor Red; exit 1 }
if ($plain -cne (Get-Plain $second)) { Write-Host 'The two passwords differ. Nothing was changed.' -ForegroundColor Red; exit 1 }

$bytes = [Text.Encoding]::UTF8.GetBytes($plain)
$plain = $null
$salt = New-Object byte[] 32
$random = [Security.Cryptography.RandomNumberGenerator]::Create()
$random.GetBytes($salt)
$random.Dispose()
$derive = New-Object Security.Cryptography.Rfc2898DeriveBytes($bytes, $salt, $Iterations, [Security.Cryptography.HashAlgorithmName]::SHA256)
$hash = $derive.GetBytes(32)
$derive.Dispose()
[Array]::Clear($bytes, 0, $bytes.Length)

# The folder: owned by Administrators, not inheriting ProgramData's rules (which let Users create files), and
# writable by Administrators and SYSTEM only. A folder that is already there is put right the same way.
$admins = New-Object Security.Principal.SecurityIdentifier('S-1-5-32-544')
$system = New-Object Security.Principal.SecurityIdentifier('S-1-5-18')
$users = New-Object Security.Principal.SecurityIdentifier('S-1-5-32-545')
New-Item -ItemType Directory -Path $folder -Force | Out-Null
$acl = New-Object Security.AccessControl.DirectorySecurity
$acl.SetOwner($admins)
$acl.SetAccessRuleProtection($true, $false)
$inherit = [Security.AccessControl.InheritanceFlags]'ContainerInherit, ObjectInherit'
$none = [Security.AccessControl.PropagationFlags]::None
$acl.AddAccessRule((New-Object Security.AccessControl.FileSystemAccessRule($admins, 'FullControl', $inherit, $none, 'Allow')))
$acl.AddAccessRule((New-Object Security.AccessControl.FileSystemAccessRule($system, 'FullControl', $inherit, $none, 'Allow')))
$acl.AddAccessRule((New-Object Security.AccessControl.FileSystemAccessRule($users, 'ReadAndExecute', $inherit, $none, 'Allow')))
Set-Acl -LiteralPath $folder -AclObject $acl

# The file is written anew, so it takes only the folder's rules, and is then given to Administrators.
if (Test-Path -LiteralPath $file) { Remove-Item -LiteralPath $file -Force }
$json = ConvertTo-Json -Compress -InputObject ([ordered]@{
        Kdf = 'PBKDF2-HMAC-SHA256'
        Iterations = $Iterations
        Salt = [Convert]::ToBase64String($salt)
        Hash = [Convert]::ToBase64String($hash)
        Set = (Get-Date).ToUniversalTime().ToString('o')
        ApproverGroup = $ApproverGroup
    })
[IO.File]::WriteAllText($file, $json, (New-Object Text.UTF8Encoding($false)))
$fileAcl = Get-Acl -LiteralPath $file
$fileAcl.SetOwner($admins)
Set-Acl -LiteralPath $file -AclObject $fileAcl

Write-Host "The approval password is set ($file). Tell it only to those who may approve a run." -ForegroundColor Green
