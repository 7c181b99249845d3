namespace BrileTec.Shared.Testing;

/// <summary>
/// 라이브 slot 그림자 바닥의 관제면 톤과 순수색 유지 계약에 쓰는 캡처 픽셀 비교.
/// <para>
/// 두 그림자 구역 중앙 색의 Rec.709 휘도(0..1)가 <see cref="MaxShadowLuminanceDelta"/>보다 작아야
/// 같은 톤 계약을 만족한다. <see cref="OpenFloorX"/> 등이 주어지면 같은 사각형 기준점만큼 옮긴 위치에도
/// 비슷한 관제면 톤이 보여야 한다. 전신 크롭의 <see cref="MaxBlackPixelFraction"/>도 주어질 수 있다.
/// </para>
/// </summary>
public sealed record RuntimeTestShadowToneAssertion(
    string CaptureStepId,
    float ShadowAX,
    float ShadowAY,
    float ShadowAWidth,
    float ShadowAHeight,
    float ShadowBX,
    float ShadowBY,
    float ShadowBWidth,
    float ShadowBHeight,
    float OpenFloorX,
    float OpenFloorY,
    float OpenFloorWidth,
    float OpenFloorHeight,
    float MaxShadowLuminanceDelta,
    float MinOpenFloorLuminanceDelta,
    float? MaxBlackPixelFraction = null);

/// <summary>
/// MVP reflect 점 하나에 대한 구조 상태 검증.
/// <para>
/// 픽셀이 아니라 <c>RuntimeTestSnapshot</c>의 qt / qt-final 구조 상태(농도 필드, 게이트, render span considered 등)를
/// 그대로 비교한다. 지면 반사가 끊겨 보이는 문제에서 "엔진이 어디까지 이어졌다고 판단했는지"를 계약으로 고정한다.
/// </para>
/// </summary>
public sealed record RuntimeTestReflectAssertion(
    string Path,
    long? ExpectedEquals = null,
    long? AtLeast = null);

/// <summary>
/// idle·trot·attack 등 slot 포즈 계약에 쓰는 스냅샷 assertion.
/// </summary>
public sealed record RuntimeTestPoseAssertion(
    float? MinYSpan = null,
    float? MaxYSpan = null,
    int? MinBoneCount = null,
    bool? RequireFinite = null,
    bool? ExpectRightHandLeadsForward = null,
    bool? ExpectSwordTipForward = null,
    float? MinRightHandForwardLead = null,
    float? MinSwordTipForward = null,
    float? MinSwordTipForwardLead = null,
    float? MinAbsSwordTipLateral = null,
    float? MaxAbsSwordTipLateral = null);
