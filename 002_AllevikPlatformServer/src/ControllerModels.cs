/*
 * Positional records carrying user group rows and the save, delete and permission requests that
 * act on them, each request tagged with a Scope and Version.
 */
using System.Collections.Generic;

namespace Allevik.Platform.Server
{
  internal sealed record UserGroupRow(int Id, string Kodu, string Adi);
  internal sealed record UserGroupSave(string Scope, string Version, List<UserGroupRow> Rows);
  internal sealed record UserGroupDelete(string Scope, string Version, int Id);
  /// <summary>
  /// Identifies the group by Id and carries the program grants that go with it.
  /// </summary>
  internal sealed record UserGroupPermissions(string Scope, string Version, int Id, List<MembershipProgramGrant> Programs);
}
