/*
 * Ranks scan hits into findings with evidence text. Classify drops missing hits and builds two
 * case-insensitive tables: basename to number of distinct directories, and directory to basenames.
 * It then tests each hit against known hashes, then behavior rules, then a three-directory
 * startup-name check. ClassifyWithContent lets an inspector upgrade single findings afterwards.
 * Only hash and content matches start selected, and quarantine permission always comes from the
 * candidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace CADGuard.Core {
// A risky name alone is never enough to recommend quarantine.
public static class DetectionEngine {
  public static IList<DetectionFinding> Classify(ScanReport report, KnownSignatureSet signatures) {
    if(report==null) throw new ArgumentNullException("report");
    signatures=signatures??KnownSignatureSet.BuiltIn();
    // Missing hits are excluded from both the findings and the directory counts.
    var hits=report.Volumes.SelectMany(v=>v.Hits).Where(h=>!h.Missing).ToList();
    // Dropper campaigns plant one startup name across many directories, so a
    // basename shared by several directories is itself high-risk behavior.
    var namesAcrossDirectories=hits.GroupBy(h=>h.Name??"",StringComparer.OrdinalIgnoreCase)
      .ToDictionary(g=>g.Key,g=>g.Select(h=>NormalizeDirectory(h.Path)).Distinct(StringComparer.OrdinalIgnoreCase).Count(),StringComparer.OrdinalIgnoreCase);
    var namesByDirectory=hits.GroupBy(h=>NormalizeDirectory(h.Path),StringComparer.OrdinalIgnoreCase)
      .ToDictionary(g=>g.Key,g=>(ISet<string>)new HashSet<string>(g.Select(h=>h.Name??""),StringComparer.OrdinalIgnoreCase),StringComparer.OrdinalIgnoreCase);
    var findings=new List<DetectionFinding>();
    foreach(var c in hits) {
      ISet<string> namesInSameDirectory; string label; int distinctDirectories;
      // Hash authority requires a trusted identity of the file.
      if(c.HasTrustedIdentity && signatures.TryMatch(c.Sha256,out label)) {
        findings.Add(New(c,DetectionLevel.KnownMalicious,"已知恶意文件",
          "SHA256 命中已知恶意清单（"+label+"）",true));
      } else {
        // Example: acad.fas under C:\a, C:\b and c:\B counts 2, since directory keys ignore case.
        distinctDirectories=namesAcrossDirectories.TryGetValue(c.Name??"",out var directoryCount)?directoryCount:1;
        var directory=NormalizeDirectory(c.Path);
        // namesInSameDirectory stays null for an unknown directory; the rule check and the
        // evidence text below both guard against that.
        namesByDirectory.TryGetValue(directory,out namesInSameDirectory);
        KnownBehaviorRule behaviorRule;
        // Rule matches rest on file placement alone, so they are never pre-selected.
        if(signatures.TryMatchBehavior(c.Name,distinctDirectories,namesInSameDirectory,out behaviorRule)) {
          var residual=IsInfectionResidualName(c.Name);
          findings.Add(New(c,DetectionLevel.HighlySuspected,residual?"高度疑似 CAD 感染残留":"高度疑似传播的 CAD 启动代码",
            behaviorRule.Family+" 行为规则（证据强度="+behaviorRule.EvidenceStrength+"）："+c.Name+" 在 "+distinctDirectories+
              " 个不同目录出现"+(behaviorRule.CoLocatedWith.Any(name=>namesInSameDirectory!=null&&namesInSameDirectory.Contains(name))?"，且同目录存在关联 FAS 文件":"")+
              "；没有可靠 SHA-256 命中，不能判为已知病毒，需人工确认。规则依据："+behaviorRule.Evidence+" 来源："+string.Join("；",behaviorRule.Sources),
            false));
        } else if(distinctDirectories>=3&&IsHighRiskStartupName(c.Name)) {
          // Without a rule, a high-risk startup name needs three or more directories; two
          // directories fall through to the sensitive tier.
          findings.Add(New(c,DetectionLevel.HighlySuspected,"高度疑似传播的 CAD 启动代码",
            "高危启动名在 "+distinctDirectories+" 个不同目录出现；仅为传播旁证，需人工确认",false));
        } else {
          // The evidence text separates three cases: a residual name, a name hit with trusted
          // identity, and one whose identity could not be read.
          var residual=IsInfectionResidualName(c.Name);
          findings.Add(New(c,DetectionLevel.SensitiveStartup,residual?"可疑 CAD 感染残留（需确认）":"敏感启动文件",
              residual?"文件名出现在 Autodesk 官方感染清理清单；单独出现不足以确认感染，不默认隔离":(c.HasTrustedIdentity?"仅文件名命中，未命中已知恶意清单":"仅文件名命中；文件身份读取失败，不能安全隔离"),false));
        }
      }
    }
    // Sorted by DetectionLevel's numeric order, then by path ignoring case.
    return findings.OrderBy(f=>f.Level).ThenBy(f=>f.Candidate.Path,StringComparer.OrdinalIgnoreCase).ToList();
  }
  // A content-confirmed finding replaces the metadata verdict, defaults to selected
  // and keeps the quarantine capability of the original finding.
  public static IList<DetectionFinding> ClassifyWithContent(ScanReport report, KnownSignatureSet signatures, IContentInspector inspector) {
    var findings=Classify(report,signatures);
    // Classify has already checked report and defaulted signatures; a null inspector returns its
    // result unchanged.
    if(inspector==null) return findings;
    var promoted=new List<DetectionFinding>(findings.Count);
    foreach(var f in findings) {
      var inspection=inspector.Inspect(f.Candidate);
      if(inspection!=null&&inspection.Confirmed) {
        // CanQuarantine is carried over, so content confirmation cannot make an unidentified file
        // quarantinable. The list is re-sorted below because levels changed.
        promoted.Add(new DetectionFinding{Candidate=f.Candidate,Level=DetectionLevel.ContentConfirmed,
          LevelLabel="内容确诊的 CAD 病毒",Evidence=inspection.Evidence,DefaultSelected=true,CanQuarantine=f.CanQuarantine});
      } else promoted.Add(f);
    }
    return promoted.OrderBy(f=>f.Level).ThenBy(f=>f.Candidate.Path,StringComparer.OrdinalIgnoreCase).ToList();
  }
  /// <summary>
  /// Hash and content confirmation both map to known; any other unlisted level maps to sensitive.
  /// </summary>
  internal static string VerdictToken(DetectionLevel level) {
    switch(level) {
      case DetectionLevel.KnownMalicious:
      case DetectionLevel.ContentConfirmed: return "known";
      case DetectionLevel.HighlySuspected: return "suspected";
      default: return "sensitive";
    }
  }
  /// <summary>
  /// Quarantine needs a trusted identity and a candidate that is not already quarantined.
  /// </summary>
  private static DetectionFinding New(ScanCandidate c,DetectionLevel level,string label,string evidence,bool selected) {
    return new DetectionFinding{Candidate=c,Level=level,LevelLabel=label,Evidence=evidence,
      DefaultSelected=selected,CanQuarantine=c.HasTrustedIdentity&&c.Action!="quarantined"};
  }
  private static bool IsHighRiskStartupName(string name) {
    // Null counts as empty; every .mnl file is high-risk, not only acad.mnl.
    var lower=(name??"").ToLowerInvariant();
    return lower=="acad.fas"||lower=="acaddoc.fas"||lower=="acad.vlx"||lower=="acad.lsp"||
      lower=="acaddoc.lsp"||lower=="acad.mnl"||(name??"").EndsWith(".mnl",StringComparison.OrdinalIgnoreCase);
  }
  private static bool IsInfectionResidualName(string name) {
    // Names published by Autodesk's infected-file disinfection list. On their own
    // they are not enough to confirm an infection.
    return string.Equals(name,"beifen.bak",StringComparison.OrdinalIgnoreCase)||
      string.Equals(name,"bankup.bak",StringComparison.OrdinalIgnoreCase);
  }
  private static string NormalizeDirectory(string path) {
    // Resolving to a full path first lets relative and absolute spellings share a key. An
    // unparsable path or a root yields the empty string, so such hits share one bucket.
    try { return System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))??""; } catch { return ""; }
  }
}
}
