/*
 * Holds known SHA-256 labels and file-placement behavior rules, and loads them from an embedded
 * JSON resource. BuiltIn reads the resource and passes it to LoadBuiltIn. LoadBuiltIn compares a
 * digest of the raw bytes with a fixed value before parsing, then demands an exact key set for
 * every object and a bounded length for every string. A missing resource, digest mismatch or parse
 * error yields a FailedSafeEmpty set rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace CADGuard.Core {
public sealed class KnownSignatureSet {
  /// <summary>
  /// _labels keys are lowercase hashes; _sources holds every rule source once, ignoring case.
  /// </summary>
  private readonly IDictionary<string,string> _labels; private readonly IList<KnownBehaviorRule> _behaviorRules; private readonly IList<string> _sources;
  private const string BuiltInResourceName="CADGuard.Core.Rules.KnownThreatRules.json";
  private const string BuiltInResourceSha256="d43d05c643ed5afb331bb275e5c2ae2f6a48741a7eed8f3898e7afacdf3dfe57";
  public string Version { get; private set; }
  public int Count { get { return _labels.Count; } }
  public int BehaviorCount { get { return _behaviorRules.Count; } }
  public RuleLoadState LoadState { get; private set; }
  public string LoadDetail { get; private set; }
  public IList<string> Sources { get { return new List<string>(_sources); } }
  /// <summary>
  /// Takes caller-supplied hashes only: no behavior rules or sources, and the state is Loaded.
  /// </summary>
  public KnownSignatureSet(string version, IDictionary<string,string> sha256Labels) : this(version,sha256Labels,new List<KnownBehaviorRule>(),new List<string>(),RuleLoadState.Loaded,"调用方提供的规则") {}
  private KnownSignatureSet(string version, IDictionary<string,string> sha256Labels, IList<KnownBehaviorRule> behaviorRules, IList<string> sources,
    RuleLoadState loadState, string loadDetail){
    Version=string.IsNullOrWhiteSpace(version)?"unknown":version; _labels=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    // Keys must be 64 hex digits or ArgumentException is thrown. They are lowercased to match
    // TryMatch, a later duplicate overwrites an earlier one, and a null label gets a default.
    foreach(var kv in sha256Labels ?? new Dictionary<string,string>()){ if(kv.Key==null||kv.Key.Length!=64||!Enumerable.All(kv.Key,Uri.IsHexDigit)) throw new ArgumentException("已知恶意 SHA256 形状不合法"); _labels[kv.Key.ToLowerInvariant()]=kv.Value ?? "已知恶意";}
    _behaviorRules=behaviorRules ?? new List<KnownBehaviorRule>(); _sources=(sources ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    LoadState=loadState; LoadDetail=loadDetail ?? "";
  }
  /// <summary>
  /// Any exception while opening or loading becomes a failed set, so this never throws.
  /// </summary>
  public static KnownSignatureSet BuiltIn() { try { using (var stream=typeof(KnownSignatureSet).Assembly.GetManifestResourceStream(BuiltInResourceName)) { return stream==null?Failed("内置规则资源缺失"):LoadBuiltIn(stream,BuiltInResourceSha256); } } catch(Exception ex) { return Failed("内置规则加载异常: "+ex.GetType().Name); } }
  internal static KnownSignatureSet LoadBuiltIn(Stream stream, string expectedSha256) {
    if(stream==null) return Failed("规则流为空");
    // Buffering the stream makes the digest cover exactly the bytes that are parsed; on mismatch
    // nothing is parsed.
    byte[] bytes; using(var ms=new MemoryStream()){ stream.CopyTo(ms); bytes=ms.ToArray(); }
    string actual; using(var sha=SHA256.Create()) actual=BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();
    if(!string.Equals(actual,expectedSha256,StringComparison.OrdinalIgnoreCase)) return Failed("完整性校验失败（SHA-256 不匹配）");
    // Only argument, invalid-operation and format exceptions become a failed set here; others
    // reach BuiltIn's catch.
    try {
      // Parsing is capped at 1,048,576 characters and nesting depth 12. A root that is not an
      // object becomes null, which RequireRuleKeys rejects.
      var root=new JavaScriptSerializer{MaxJsonLength=1048576,RecursionLimit=12}.DeserializeObject(Encoding.UTF8.GetString(bytes)) as Dictionary<string,object>;
      RequireRuleKeys(root,"schema","version","published","knownMaliciousSha256","behaviorRules");
      // Must deserialize as the integer 1; a string or another number type fails.
      if(!(root["schema"] is int) || (int)root["schema"]!=1) throw new FormatException("schema 不支持");
      var version=RuleString(root["version"],"version",80); RuleString(root["published"],"published",20);
      var labels=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); var sources=new List<string>();
      // At most 4096 hash entries are allowed, each needing high evidence strength and an HTTPS
      // source.
      var hashes=root["knownMaliciousSha256"] as object[] ?? throw new FormatException("knownMaliciousSha256 必须是数组"); if(hashes.Length>4096) throw new FormatException("哈希规则超过上限");
      foreach(var o in hashes){ var r=o as Dictionary<string,object> ?? throw new FormatException("哈希规则必须是对象"); RequireRuleKeys(r,"sha256","label","source","evidenceStrength");
        var hash=RuleString(r["sha256"],"sha256",64); var label=RuleString(r["label"],"label",200); var source=RuleString(r["source"],"source",2048);
        if(!IsHttpsUrl(source)) throw new FormatException("source 必须是 HTTPS URL"); sources.Add(source);
        if(RuleString(r["evidenceStrength"],"evidenceStrength",20)!="high") throw new FormatException("KnownMalicious 仅接受 high 证据强度");
        // The label table ignores case, so one hash written in two letter cases counts as a
        // duplicate.
        if(hash.Length!=64||!Enumerable.All(hash,Uri.IsHexDigit)||labels.ContainsKey(hash)) throw new FormatException("SHA-256 非法或重复"); labels[hash]=label;
      }
      var behaviors=new List<KnownBehaviorRule>(); var behaviorArray=root["behaviorRules"] as object[] ?? throw new FormatException("behaviorRules 必须是数组");
      if(behaviorArray.Length>256) throw new FormatException("行为规则超过上限");
      foreach(var o in behaviorArray){
        var rule=o as Dictionary<string,object> ?? throw new FormatException("行为规则必须是对象"); RequireRuleKeys(rule,"id","family","fileName","minimumDistinctDirectories","coLocatedWith","evidenceStrength","evidence","sources");
        // minimumDistinctDirectories must be an int from 2 to 100.
        if(!(rule["minimumDistinctDirectories"] is int minimum) || minimum<2 || minimum>100) throw new FormatException("minimumDistinctDirectories 非法");
        var coLocated=rule["coLocatedWith"] as object[] ?? throw new FormatException("coLocatedWith 必须是数组"); if(coLocated.Length>8) throw new FormatException("coLocatedWith 数量非法");
        var names=new List<string>();
        // Companions must be bare names without slash, backslash, colon or asterisk, since they
        // are compared with basenames in one directory.
        foreach(var value in coLocated){ var val=RuleString(value,"coLocatedWith",260); if(val.IndexOfAny(new[]{'\\','/',':'})>=0||val.Contains("*")) throw new FormatException("coLocatedWith 只能是精确文件名"); names.Add(val); }
        // Behavior rules are medium or low only; high is left to hash entries.
        var strength=RuleString(rule["evidenceStrength"],"evidenceStrength",20); if(strength!="medium"&&strength!="low") throw new FormatException("行为证据强度非法");
        // Each rule needs 1 to 8 HTTPS sources, which also join the set-wide list.
        var ruleSources=rule["sources"] as object[] ?? throw new FormatException("sources 必须是数组"); if(ruleSources.Length==0||ruleSources.Length>8) throw new FormatException("sources 数量非法");
        var sourceList=new List<string>(); foreach(var value in ruleSources){ var source=RuleString(value,"source",2048); if(!IsHttpsUrl(source)) throw new FormatException("source 必须是 HTTPS URL"); sourceList.Add(source); sources.Add(source); }
        behaviors.Add(new KnownBehaviorRule{Id=RuleString(rule["id"],"id",100),Family=RuleString(rule["family"],"family",200),FileName=RuleString(rule["fileName"],"fileName",260),MinimumDistinctDirectories=minimum,CoLocatedWith=names,EvidenceStrength=strength,Evidence=RuleString(rule["evidence"],"evidence",2000),Sources=sourceList});
      }
      // The detail shows only the first 12 hex characters of the verified digest.
      return new KnownSignatureSet(version,labels,behaviorRules:behaviors,sources:sources,loadState:RuleLoadState.Loaded,loadDetail:"完整性校验通过（SHA-256="+actual.Substring(0,12)+"…）");
    } catch(Exception ex) when(ex is ArgumentException||ex is InvalidOperationException||ex is FormatException) { return Failed("规则解析失败: "+ex.Message); }
  }
  /// <summary>
  /// With no hashes and no rules, every lookup on a failed set returns false.
  /// </summary>
  private static KnownSignatureSet Failed(string detail) { return new KnownSignatureSet("builtin-load-failed",new Dictionary<string,string>(),new List<KnownBehaviorRule>(),new List<string>(),RuleLoadState.FailedSafeEmpty,detail); }
  private static bool IsHttpsUrl(string value) { Uri uri; return Uri.TryCreate(value,UriKind.Absolute,out uri)&&uri.Scheme==Uri.UriSchemeHttps; }
  /// <summary>
  /// Rejects non-strings, null, blank text and text over max characters.
  /// </summary>
  private static string RuleString(object value,string field,int max) { var text=value as string; if(string.IsNullOrWhiteSpace(text)||text.Length>max) throw new FormatException(field+" 非法"); return text; }
  private static void RequireRuleKeys(Dictionary<string,object> value,params string[] expected) {
    if(value==null) throw new FormatException("规则对象为空");
    var keys=new HashSet<string>(expected,StringComparer.Ordinal);
    // The count plus two containment checks reject an extra, missing or renamed key; names compare
    // ordinally, so case matters.
    if(value.Count!=keys.Count||value.Keys.Any(k=>!keys.Contains(k))||keys.Any(k=>!value.ContainsKey(k))) throw new FormatException("规则字段集合不匹配");
  }
  /// <summary>
  /// Null becomes empty and matches nothing, since every stored key has 64 characters.
  /// </summary>
  public bool TryMatch(string sha256, out string label) { return _labels.TryGetValue((sha256 ?? "").ToLowerInvariant(), out label); }
  internal bool TryMatchBehavior(string fileName, int distinctDirectories, ISet<string> namesInSameDirectory, out KnownBehaviorRule matched) {
    // The first rule in list order wins. It needs the same name, ignoring case, and either at
    // least its minimum of directories or one companion in the hit's directory. With minimum 3, a
    // hit in 2 directories matches only if a companion sits beside it.
    matched=_behaviorRules.FirstOrDefault(r=>string.Equals(r.FileName,fileName,StringComparison.OrdinalIgnoreCase)&&(distinctDirectories>=r.MinimumDistinctDirectories||r.CoLocatedWith.Any(name=>namesInSameDirectory!=null&&namesInSameDirectory.Contains(name))));
    return matched!=null;
  }
}
/// <summary>规则加载结果：通过完整性校验并解析成功，或失败后安全退化为空集。</summary>
public enum RuleLoadState { Loaded, FailedSafeEmpty }
internal sealed class KnownBehaviorRule { internal string Id{get;set;} internal string Family{get;set;} internal string FileName{get;set;} internal int MinimumDistinctDirectories{get;set;} internal IList<string> CoLocatedWith{get;set;} internal string EvidenceStrength{get;set;} internal string Evidence{get;set;} internal IList<string> Sources{get;set;} }
}
