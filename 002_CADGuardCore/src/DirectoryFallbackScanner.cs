/*
 * Walks each selected drive letter's directories at normal privilege and packages the hits as an
 * incomplete ScanReport. Each volume gets a degraded entry and its unreadable-directory warnings,
 * capped at 20 plus a count. Its candidates carry empty hash and file-identity fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
namespace CADGuard.Core {
/// <summary>
/// Standard-privilege compatibility scanner. Unreadable directories are reported as
/// warnings, and every result is explicitly degraded.
/// </summary>
public static class DirectoryFallbackScanner {
  public static ScanReport Scan(IEnumerable<char> volumes) {
    // Letters are uppercased, anything outside A–Z is dropped and duplicates are removed: c, C, 1,
    // d gives C, D. An empty result throws.
    var selected=(volumes??new char[0]).Select(char.ToUpperInvariant).Where(c=>c>='A'&&c<='Z').Distinct().ToArray();
    if(selected.Length==0) throw new ArgumentException("未选择卷");
    var report=new ScanReport{Schema=3,Complete=false,OperationId=RandomToken(),
      Warnings=new List<string>{"用户未授予管理员权限；已执行普通权限目录兼容扫描，受 ACL 限制，不能表示已查完整个卷。"},Degraded=new List<string>()};
    var names=ScanNameList.LoadOrDefault(ScanNameList.BuiltIn().DefaultPath);
    foreach(var warning in names.Warnings) report.Warnings.Add(warning);
    foreach(var volume in selected) {
      var warnings=new List<string>(); var hits=NtfsVolumeScanner.DirectoryWalkScan(volume,names,warnings);
      var vr=new ScanVolumeReport{Volume=volume.ToString(),Mode="directory",Records=0,Directories=0};
      // Each hit gets a fresh random id; the file reference is written as 16 uppercase hex digits.
      foreach(var h in hits) vr.Hits.Add(new ScanCandidate{Id=RandomToken(),Path=h.Path,Name=h.Name,Frn=h.Frn.ToString("X16"),Source="directory",
        Missing=h.Missing,Length=-1,Sha256="",VolumeSerial="",FileIndex="",InspectError="普通权限兼容扫描未建立隔离身份",
        Volume=volume.ToString(),Mode="directory"});
      report.Volumes.Add(vr); report.Degraded.Add(volume+": 普通权限目录兼容扫描（覆盖范围受限）");
      foreach(var w in warnings.Take(20)) report.Warnings.Add(volume+": "+w);
      // E.g. 25 warnings yield 20 lines plus one line for the other 5.
      if(warnings.Count>20) report.Warnings.Add(volume+": 另有 "+(warnings.Count-20)+" 个目录无法读取");
    }
    return report;
  }
  /// <summary>
  /// 16 bytes from the cryptographic generator, written as 32 lowercase hex characters.
  /// </summary>
  private static string RandomToken() { var b=new byte[16]; using(var random=RandomNumberGenerator.Create()) random.GetBytes(b); return BitConverter.ToString(b).Replace("-","").ToLowerInvariant(); }
}
}
