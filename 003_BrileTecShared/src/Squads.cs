/*
 * Groups squad units into spatial clusters on each call and keeps each cluster's identity stable
 * across calls. Update links nearby units with union-find and weights each cluster's members for a
 * geometric summary. It then reuses the majority identity from the previous call's per-unit map
 * and replaces that map at the end.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Numerics;using CombatCore.Geometry;namespace BrileTec.Shared.AI;
public readonly record struct SquadCluster(int SquadId,int Identity,Vector2 Center,int Count);
/// <summary>
/// The returned list is the tracker's own buffer and is cleared by the next Update or Clear.
/// </summary>
public sealed class SquadClusterTracker{private readonly Dictionary<int,int> _previous=new();private readonly List<SquadCluster> _result=new();private int _identity;
/// <summary>
/// Units are sorted by Id, so union order and identity choice don't depend on input order; Find
/// halves paths while it walks to the root.
/// </summary>
public IReadOnlyList<SquadCluster> Update(IReadOnlyList<SquadUnitView> units,Func<Vector2,Vector2,bool> linked){_result.Clear();var ordered=units.OrderBy(u=>u.Id).ToArray();var parent=Enumerable.Range(0,ordered.Length).ToArray();static int Find(int i,int[] p){while(p[i]!=i){p[i]=p[p[i]];i=p[i];}return i;}
// Units that shared an identity last call stay linked up to distance 10 (squared 100) rather than
// 7, so two former partners 8 apart stay joined while two new ones do not.
for(int a=0;a<ordered.Length;a++)for(int b=0;b<a;b++){var ua=ordered[a];var ub=ordered[b];if(ua.GroupId!=ub.GroupId||ua.BattleId!=ub.BattleId)continue;var oldA=_previous.TryGetValue(ua.Id,out var pa)&&_previous.GetValueOrDefault(ub.Id)==pa;var pa2=new Vector2(ua.X,ua.Z);var pb=new Vector2(ub.X,ub.Z);if(Vector2.DistanceSquared(pa2,pb)<=(oldA?100:49)&&linked(pa2,pb))parent[Find(a,parent)]=Find(b,parent);}
// Weight grows with radius and the square root of health, with health floored at 1 and the weight
// at 0.1; for example, radius 2 and health 9 give 6.
var current=new Dictionary<int,int>();var used=new HashSet<int>();for(int i=0;i<ordered.Length;i++)if(Find(i,parent)==i){var members=new List<WeightedGroupMember>();var ids=new List<int>();for(int j=0;j<ordered.Length;j++)if(Find(j,parent)==i){var member=ordered[j];ids.Add(member.Id);members.Add(new(new Vector2(member.X,member.Z),MathF.Max(.1f,member.Radius*MathF.Sqrt(MathF.Max(1,member.Health)))));}
// Takes the most frequent earlier identity not already claimed this call, the lowest on ties, or
// else mints a new one; the identity is recorded even when TrySummarize fails and the cluster is
// left out.
int identity=ids.Select(id=>_previous.GetValueOrDefault(id)).Where(id=>id>0&&!used.Contains(id)).GroupBy(id=>id).OrderByDescending(g=>g.Count()).ThenBy(g=>g.Key).Select(g=>g.Key).FirstOrDefault();if(identity==0)identity=++_identity;used.Add(identity);foreach(int id in ids)current[id]=identity;if(WeightedGroupGeometry.TrySummarize(members.ToArray(),out var summary))_result.Add(new(ordered[i].GroupId,identity,summary.Center,ids.Count));}
_previous.Clear();foreach(var pair in current)_previous.Add(pair.Key,pair.Value);return _result;}
/// <summary>
/// Resets the numbering, so later identities start again from 1.
/// </summary>
public void Clear(){_previous.Clear();_result.Clear();_identity=0;}}
