/*
 * Turns route definitions into straight spans and answers whether a ground point lies on a route.
 * Compile samples each cubic Bézier segment by recursive halving until it is flat enough, then
 * stores the spans in a 12-unit grid so a point query tests only its own cell. Optional shaping
 * adds a seeded sideways wobble and width change, and narrows route ends that resolve as dead
 * ends. Dead ends are found by comparing end points with other routes in the same arena, using
 * shared connection ids and overlap with their unshaped geometry.
 */
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Procedural;
namespace BrileTec.Shared.Navigation;public sealed class RouteGeometry{public const float CurveTolerance=.12f; private const float BucketSize=12; private readonly RouteSpan[] _spans; private readonly Dictionary<(int,int),int[]> _buckets=new();
public const float WarpMaxSpanLength=3f; public const float TaperTipWidth=.4f; public const float TaperTipStrength=.3f; public const float TaperLength=9f; public IReadOnlyList<RouteSpan> Spans=>_spans;
/// <summary>
/// Each span is listed in every cell its box overlaps, with the box padded by HalfWidth. With
/// BucketSize 12, x = -0.5 falls in cell -1, not 0.
/// </summary>
public RouteGeometry(IEnumerable<RouteSpan> spans){_spans=[..spans]; var tmp=new Dictionary<(int,int),List<int>>(); for(int id=0;id<_spans.Length;id++){var s=_spans[id]; Vector2 min=Vector2.Min(s.A,s.B)-new Vector2(s.HalfWidth),max=Vector2.Max(s.A,s.B)+new Vector2(s.HalfWidth); for(int cz=Cell(min.Y);cz<=Cell(max.Y);cz++)for(int cx=Cell(min.X);cx<=Cell(max.X);cx++){if(!tmp.TryGetValue((cx,cz),out var list)){list=[];tmp[(cx,cz)]=list;}list.Add(id);}}
foreach(var p in tmp)_buckets.Add(p.Key,p.Value.ToArray());
}
public ReadOnlySpan<int> Candidates(float x,float z)=>_buckets.TryGetValue((Cell(x),Cell(z)),out var v)?v:Array.Empty<int>();
/// <summary>
/// The width at the projected point is interpolated along the span. The test is distance² ≤
/// 0.49·h², which means within 0.7 of that width.
/// </summary>
public bool Contains(float x,float z){var point=new Vector2(x,z); foreach(var id in Candidates(x,z)){var s=_spans[id]; float u=Project(point,s),h=s.WidthA+(s.WidthB-s.WidthA)*u; if(Vector2.DistanceSquared(point,Vector2.Lerp(s.A,s.B,u))<=h*h*.49f)return true;} return false;}
/// <summary>
/// This returns the clamped parameter of the nearest point on the span. For A=(0,0), B=(10,0) and
/// point (4,3): 40/100 gives 0.4. The 1e-8 floor keeps a zero-length span from dividing by zero.
/// </summary>
public static float Project(Vector2 point,RouteSpan s)=>Math.Clamp(Vector2.Dot(point-s.A,s.B-s.A)/MathF.Max(1e-8f,Vector2.DistanceSquared(s.A,s.B)),0,1);

public static RouteGeometry Compile(ArenaRouteDefinition route,Vector2 offset=default)=>Compile(route,offset,RouteShaping.None);
public static RouteGeometry CompileShaped(ArenaRouteDefinition route,Vector2 offset,IReadOnlyList<ArenaRouteDefinition> allRoutes)=>Compile(route,offset,ResolveShaping(route,allRoutes));
public static RouteGeometry[] CompileAllShaped(IReadOnlyList<ArenaRouteDefinition> routes,Func<int,Vector2> arenaOffset){
    // Shaping is resolved from unshifted geometry, so every dead-end test compares points in
    // arena-local coordinates.
    var shaping=ResolveAllShaping(routes);
    var result=new RouteGeometry[routes.Count];
    for(int i=0;i<routes.Count;i++)result[i]=Compile(routes[i],arenaOffset(routes[i].ArenaIndex),shaping[i]);
    return result;
}
public static RouteShaping[] ResolveAllShaping(IReadOnlyList<ArenaRouteDefinition> routes)
{
    var plain=new RouteGeometry[routes.Count];
    // Plain geometry for every route is built once here and reused by each IsDeadEnd call.
    for(int i=0;i<routes.Count;i++)plain[i]=Compile(routes[i],default);
    var result=new RouteShaping[routes.Count];
    for(int idx=0;idx<routes.Count;idx++)
    {
        var route=routes[idx];
        result[idx]=route.Points.Count<2?RouteShaping.None:new RouteShaping(true,IsDeadEnd(route,0,routes,plain),IsDeadEnd(route,route.Points.Count-1,routes,plain));
    }
    return result;
}
public static RouteGeometry Compile(ArenaRouteDefinition route,Vector2 offset,RouteShaping shaping)
{
    var spans=new List<RouteSpan>();
    // This is the index of the last segment, which is the only one that gets the end taper.
    int points=route.Points.Count-2;
    for(int i=0;i+1<route.Points.Count;i++)
    {
        var aa=route.Points[i]; var bb=route.Points[i+1]; var a=Point(aa); var b=Point(bb);
        // Near-zero segments are skipped, so they produce no spans and no shape.
        float length=Vector2.Distance(a,b); if(length<.001f)continue;
        var before=i>0?Point(route.Points[i-1]):a; var after=i+2<route.Points.Count?Point(route.Points[i+2]):b;
        // Explicit handles are used as absolute coordinates, and only when both coordinates are
        // present. Otherwise the handle points along the line from the previous point to the next,
        // at a third of the segment length.
        var handleA=aa.OutgoingX is {} ax&&aa.OutgoingZ is {} az? new Vector2(ax,az):a+Tangent(b-before,length);
        var handleB=bb.IncomingX is {} ix&&bb.IncomingZ is {} iz? new Vector2(ix,iz):b-Tangent(after-a,length);
        var segment=SegmentShape.Create(route,i,length,shaping,shaping.TaperStart&&i==0,shaping.TaperEnd&&i==points,a,handleA,handleB,b);
        Flatten(a,handleA,handleB,b,aa.HalfWidth??route.HalfWidth,bb.HalfWidth??route.HalfWidth,0f,1f,0,segment);
    }
    return new RouteGeometry(spans);
    void Flatten(Vector2 a,Vector2 b,Vector2 c,Vector2 d,float wa,float wb,float ta,float td,int depth,SegmentShape segment)
    {
        var span=new RouteSpan(a,d,wa,wb,route.Strength);
        float error=MathF.Max(Vector2.Distance(b,Vector2.Lerp(a,d,Project(b,span))),Vector2.Distance(c,Vector2.Lerp(a,d,Project(c,span))));
        // Halving stops when both control points lie within 0.12 of the chord. For shaped segments
        // the chord must also be 3 or shorter, so the wobble is sampled densely. Depth 10 caps the
        // recursion at 1024 spans per segment.
        if((error<=CurveTolerance&&(!segment.Shaped||Vector2.Distance(a,d)<=WarpMaxSpanLength))||depth>=10){
            if(!segment.Shaped){spans.Add(new RouteSpan(a+offset,d+offset,wa,wb,route.Strength));return;}
            // End points are shifted at their own curve parameters. Strength is scaled at the
            // span's middle parameter.
            float ts=(ta+td)*.5f; spans.Add(new RouteSpan(segment.Displace(a,ta)+offset,segment.Displace(d,td)+offset,wa*segment.WidthScale(ta),wb*segment.WidthScale(td),route.Strength*segment.StrengthScale(ts)));return;
        }
        // De Casteljau split at t=0.5. Width and the parameter range are halved linearly along
        // with the curve.
        var ab=(a+b)*.5f; var bc=(b+c)*.5f; var cd=(c+d)*.5f; var abc=(ab+bc)*.5f; var bcd=(bc+cd)*.5f; var mid=(abc+bcd)*.5f; float wm=(wa+wb)*.5f,tm=(ta+td)*.5f;
        Flatten(a,ab,abc,mid,wa,wm,ta,tm,depth+1,segment); Flatten(mid,bcd,cd,d,wm,wb,tm,td,depth+1,segment);
    }
}
/// <summary>S字帯のための決定的な遊びと両端の絞りを、パス列へ焼き上げる形状規約。</summary>
private readonly struct SegmentShape
{
    private readonly Vector2 _p0,_p1,_p2,_p3;
    private readonly float _amplitude,_s1,_s2,_phase,_breath,_length;
    private readonly bool _taperStart,_taperEnd;
    public bool Shaped{get;}
    private SegmentShape(Vector2 p0,Vector2 p1,Vector2 p2,Vector2 p3,float amplitude,float s1,float s2,float phase,float breath,float length,bool taperStart,bool taperEnd)
    {_p0=p0;_p1=p1;_p2=p2;_p3=p3;_amplitude=amplitude;_s1=s1;_s2=s2;_phase=phase;_breath=breath;_length=length;_taperStart=taperStart;_taperEnd=taperEnd;Shaped=amplitude>0||breath!=0||taperStart||taperEnd;}
    public static SegmentShape Create(ArenaRouteDefinition route,int segmentIndex,float length,RouteShaping shaping,bool taperStart,bool taperEnd,Vector2 p0,Vector2 p1,Vector2 p2,Vector2 p3)
    {
        // The default value has Shaped false, so Flatten adds its spans unchanged.
        if(!shaping.Warp&&!taperStart&&!taperEnd)return default;
        float amplitude=0,s1=0,s2=0,phase=0,breath=0;
        if(shaping.Warp)
        {
            // The seed comes from the route id and segment index, so the same route always gets
            // the same wobble.
            var rng=new DeterministicRng(DeterministicRng.HashSeed("route-warp:"+route.Id,segmentIndex),15726070495360670683ul);
            bool trunk=string.Equals(route.RoadClass,"Main",StringComparison.Ordinal);
            // Amplitude is HalfWidth·0.3 for "Main" routes and 0.45 otherwise, capped at 6% of the
            // segment length. For HalfWidth 4, a route that is not "Main" and length 50, that
            // gives min(1.8, 3) = 1.8.
            amplitude=MathF.Min(route.HalfWidth*(trunk?TaperTipStrength:.45f),length*.06f);
            s1=rng.NextRange(-1f,1f); s2=rng.NextRange(-1f,1f); phase=rng.NextRange(0f,MathF.Tau); breath=rng.NextRange(-.1f,.1f);
        }
        return new SegmentShape(p0,p1,p2,p3,amplitude,s1,s2,phase,breath,length,taperStart,taperEnd);
    }
    /// <summary>両端0・中ほど最大の遊びを足した、区間上のパス位置。</summary>
    public Vector2 Displace(Vector2 point,float t)
    {
        if(_amplitude<=0||t<=0||t>=1)return point;
        // Because |s1| ≤ 1 and |0.6·s2·sin| ≤ 0.6, the bracket stays within ±1.6. After dividing
        // by 1.6, the offset never exceeds the amplitude, and sin² makes it zero at both ends.
        float envelope=MathF.Sin(MathF.PI*t),offset=_amplitude*envelope*envelope*(_s1+.6f*_s2*MathF.Sin(MathF.Tau*t+_phase))/1.6f;
        // This is the Bézier derivative at t. The point is moved along its left-hand normal.
        float s=1-t; var tangent=3*s*s*(_p1-_p0)+6*s*t*(_p2-_p1)+3*t*t*(_p3-_p2);
        if(tangent.LengthSquared()<1e-8f)tangent=_p3-_p0;
        if(tangent.LengthSquared()<1e-8f)return point;
        tangent=Vector2.Normalize(tangent);
        return point+new Vector2(-tangent.Y,tangent.X)*offset;
    }
    /// <summary>中ほどで膨らみ、絞り区間で細まる幅率。</summary>
    public float WidthScale(float t){float profile=MathF.Sin(MathF.PI*t),breath=1+_breath*profile*profile;return breath*(TaperTipWidth+.6f*Taper(t));}
    /// <summary>
    /// This goes from 0.3 at a tapered tip to 1.0 once the taper zone is passed.
    /// </summary>
    public float StrengthScale(float t)=>TaperTipStrength+.7f*Taper(t);
    private float Taper(float t)
    {
        // The zone is 9 units, or 60% of a short segment. Example: length 20, t=0.2 gives 4/9,
        // which Smooth turns into about 0.42.
        float zone=MathF.Min(TaperLength,_length*.6f); float width=1;
        if(_taperStart)width=MathF.Min(width,Smooth(t*_length/zone));
        if(_taperEnd)width=MathF.Min(width,Smooth((1-t)*_length/zone));
        return width;
    }
    private static float Smooth(float x){x=Math.Clamp(x,0,1);return x*x*(3-2*x);}
}
private static Vector2 Tangent(Vector2 v,float length)=>v.LengthSquared()<1e-8f?Vector2.Zero:Vector2.Normalize(v)*(length/3);
private static Vector2 Point(ArenaRoutePoint p)=>new(p.X,p.Z);
private static int Cell(float value)=>(int)MathF.Floor(value/BucketSize);

/// <summary>経路連結そのものから行き止まりを解く。</summary>
public static RouteShaping ResolveShaping(ArenaRouteDefinition route,IReadOnlyList<ArenaRouteDefinition> allRoutes)
{
    if(route.Points.Count<2)return RouteShaping.None;
    // No plain cache is passed, so each end compiles every other route in the arena again.
    bool startDead=IsDeadEnd(route,0,allRoutes,null),endDead=IsDeadEnd(route,route.Points.Count-1,allRoutes,null);
    return new RouteShaping(true,startDead,endDead);
}
private static bool IsDeadEnd(ArenaRouteDefinition route,int index,IReadOnlyList<ArenaRouteDefinition> allRoutes,RouteGeometry[]? plainCache)
{
    var end=route.Points[index];
    // An end with a passage destination always counts as connected. Otherwise a TaperEnds route
    // treats its end as dead without any search.
    if(end.PassageDestination is not null)return false;
    if(route.TaperEnds)return true;
    var anchor=new Vector2(end.X,end.Z);
    for(int r=0;r<allRoutes.Count;r++)
    {
        var other=allRoutes[r];
        if(other.ArenaIndex!=route.ArenaIndex)continue;
        for(int k=0;k<other.Points.Count;k++)
        {
            // Only the end point itself is skipped, so a matching id elsewhere on the same route
            // also counts as a connection.
            if(ReferenceEquals(other,route)&&k==index)continue;
            var candidate=other.Points[k];
            if( end.ConnectionId.Length>0&&string.Equals(candidate.ConnectionId,end.ConnectionId,StringComparison.Ordinal))return false;
        }
        if(ReferenceEquals(other,route))continue;
        var geometry=plainCache?[r]??Compile(other);
        foreach(var id in geometry.Candidates(anchor.X,anchor.Y))
        {
            var span=geometry._spans[id];
            float u=Project(anchor,span),half=span.WidthA+(span.WidthB-span.WidthA)*u;
            // The end connects if it lies within the other route's interpolated width plus 0.5,
            // checked only against spans in the end point's own cell.
            if(Vector2.Distance(anchor,Vector2.Lerp(span.A,span.B,u))<=half+.5f)return false;
        }
    }
    return true;
}
}
