/// <summary>
/// Fixed values the extractor checks against: assembly version, count of extracted files, exact
/// embedded stream length, and lowercase hex SHA-256 digests of the archive and two extracted
/// files.
/// </summary>
static class InstallerIdentity {
 public const string AssemblyVersion="0.3.3.0";
 public const int Files=129;
 public const long Bytes=168108935L;
 public const string ArchiveSha256="6617d0b2ab20c035cf002834592596202a303769032d7e02a1b7d6fb4ff643fd";
 public const string SetupSha256="1dde15d044fc3a4d8c0d842460a3eee4ae71a63f9cadc76a0a751674ead952b5";
 public const string ManifestSha256="7ebf1c5ac7f185a597b11b37cde36edf128c0865c944e701dcd5728e27c4c78d";
}
