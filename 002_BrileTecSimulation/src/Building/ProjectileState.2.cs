using System;
using System.Numerics;
using CombatCore.Damage;
using CombatCore.Status;
using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.Building
{
    // =====================================================================
    // 投射物状态
    // 用於追蹤飛行中的投射物
    // =====================================================================

    /// <summary>
    /// 投射物物理策略。
    /// </summary>
    public enum ProjectileType
    {
        Straight, // 弓 — 直線發射 + 重力
        Homing,   // 魔法 / 腳本追蹤投射物
    }

    /// <summary>
    /// 投射物狀態
    /// 所有欄位在 Synchronized tick 執行緒上寫入，因此保持非執行緒安全是合理的。
    /// </summary>
    public class ProjectileState
    {
        public int ProjectileId { get; }

        /// <summary>
        /// Legacy runtime source entity. For gameplay rules prefer SourceKind and SourceOwnerInstanceId.
        /// </summary>
        public int SourceEntityId { get; set; }
        public int TargetEntityId { get; set; }
        public Vector3 Position { get; set; }
        public Vector3 Velocity { get; set; }
        public float Speed { get; set; }
        public float Damage { get; set; }
        public DamageType DamageType { get; set; } = DamageType.Physical;
        public DamageScalingMode DamageScalingMode { get; set; } = DamageScalingMode.Static;
        public float SourceOutputMultiplier { get; set; } = 1f;
        public int SourceSkillId { get; set; }
        public int StormLinkInstanceId { get; set; }
        public byte StormLinkShotIndex { get; set; }
        public int SpawnTick { get; set; }
        public int MaxLifetimeTicks { get; set; }
        public ProjectileType Type { get; set; } = ProjectileType.Homing;
        public bool IsActive { get; set; }
        public float CollisionRadius { get; set; }
        public float AOERadius { get; set; }
        public int PierceCount { get; set; }
        public int MaxPierceCount { get; set; }
        public int TeamId { get; set; }
        internal DamageSourceKind SourceKind { get; set; }
        internal int PropertyDefenseSettlementId { get; set; }
        public StatusEffectType HitStatusEffect { get; set; }
        public float HitStatusMagnitude { get; set; }
        public int HitStatusDurationTicks { get; set; }
        public StatusEffectStackMode HitStatusStackMode { get; set; }
        /// <summary>
        /// The default of 1 stack means a hit status does not stack unless the caller raises it.
        /// </summary>
        public int HitStatusMaxStacks { get; set; } = 1;

        /// <summary>Periodic status pulse count after a projectile hit; negative means use the status scenario default.</summary>
        public int HitStatusPeriodicPulseCount { get; set; } = -1;
        public float HomingStrength { get; set; } = 5f;
        public float StickBias { get; set; } = 0.5f;
        public float? CruiseHeightY { get; set; }
        public int MuzzleSettleEndTick { get; set; }
        public bool StructureRejectionEmitted { get; set; }

        public ProjectileState(int projectileId)
        {
            ProjectileId = projectileId;
            IsActive = true;
            CollisionRadius = 0.3f;
            // The defaults are a radius of 0.3 and 250 ticks of lifetime. Factories keep them
            // unless a caller overrides them afterwards.
            MaxLifetimeTicks = 250;
        }

        public static ProjectileState CreateTowerProjectile(
            int projectileId,
            int sourceTowerId,
            int targetEntityId,
            Vector3 spawnPosition,
            Vector3 direction,
            float speed,
            float damage,
            int teamId,
            int currentTick)
        {
            return new ProjectileState(projectileId)
            {
                SourceEntityId = sourceTowerId,
                TargetEntityId = targetEntityId,
                Position = spawnPosition,
                Velocity = Vector3.Normalize(direction) * speed,
                Speed = speed,
                Damage = damage,
                TeamId = teamId,
                SourceKind = DamageSourceKind.Tower,
                SpawnTick = currentTick,
                Type = ProjectileType.Straight,
                HomingStrength = 0f,
            };
        }

        public static ProjectileState CreateStraightProjectileFromDirection(
            int projectileId,
            int sourceEntityId,
            Vector3 spawnPosition,
            Vector3 direction,
            float speed,
            float damage,
            int teamId,
            int currentTick)
        {
            return new ProjectileState(projectileId)
            {
                SourceEntityId = sourceEntityId,
                TargetEntityId = 0,
                Position = spawnPosition,
                Velocity = Vector3.Normalize(direction) * speed,
                Speed = speed,
                Damage = damage,
                TeamId = teamId,
                SpawnTick = currentTick,
                Type = ProjectileType.Straight,
                HomingStrength = 0f,
            };
        }

        /// <summary>
        /// Creates a straight projectile from a pre-computed velocity vector.
        /// Used when the caller has already solved the ballistic arc (e.g. player bow).
        /// </summary>
        public static ProjectileState CreateStraightProjectileFromVelocity(
            int projectileId,
            int sourceEntityId,
            Vector3 spawnPosition,
            Vector3 velocity,
            float damage,
            int teamId,
            int currentTick)
        {
            return new ProjectileState(projectileId)
            {
                SourceEntityId = sourceEntityId,
                TargetEntityId = 0,
                Position = spawnPosition,
                Velocity = velocity,
                Speed = velocity.Length(),
                Damage = damage,
                TeamId = teamId,
                SpawnTick = currentTick,
                Type = ProjectileType.Straight,
                HomingStrength = 0f,
            };
        }

        /// <summary>
        /// Backward-compatible straight projectile creation.
        /// </summary>
        public static ProjectileState CreateStraightProjectile(
            int projectileId,
            int sourceEntityId,
            Vector3 spawnPosition,
            Vector3 direction,
            float speed,
            float damage,
            int teamId,
            int currentTick)
        {
            return CreateStraightProjectileFromDirection(
                projectileId,
                sourceEntityId,
                spawnPosition,
                direction,
                speed,
                damage,
                teamId,
                currentTick);
        }

        /// <summary>
        /// 取得經過的 tick 數
        /// </summary>
        public int GetAge(int currentTick)
        {
            return currentTick - SpawnTick;
        }

        /// <summary>
        /// 檢查是否超出壽命
        /// </summary>
        public bool IsExpired(int currentTick)
        {
            // The comparison is >=, so a projectile expires on exactly the tick where its age
            // equals MaxLifetimeTicks. A current tick earlier than SpawnTick gives a negative age
            // and is never expired.
            return GetAge(currentTick) >= MaxLifetimeTicks;
        }

        /// <summary>
        /// 取得剩餘可飛行 tick 數
        /// </summary>
        public int GetRemainingTicks(int currentTick)
        {
            // The result is clamped at 0, so after expiry it reads 0 rather than a negative count.
            return Math.Max(0, MaxLifetimeTicks - GetAge(currentTick));
        }
    }

    /// <summary>
    /// Pure geometry helpers for the high-velocity projectile's per-substep checks. Kept static
    /// and allocation-free so the tick thread can call them without GC pressure. No Stride types
    /// leak in here: callers pass raw Vector3 values (the simulation already runs off Vector3).
    /// </summary>
    public static class ProjectileSweepMath
    {
        /// <summary>
        /// Solves |start + t·(end - start) - center|² = radius² for t ∈ [0, 1] on the XZ plane
        /// (Y is ignored — the projectile's vertical position is compared separately via the
        /// target's standing band). Returns true when a crossing falls inside the segment;
        /// <paramref name="t"/> is the earliest such crossing. A segment that starts already
        /// inside the circle reports t = 0 instead of a second, later crossing.
        /// </summary>
        public static bool TrySweptCircleHit(Vector3 start, Vector3 end, Vector3 center, float radius, out float t)
        {
            t = 0f;

            float relStartX = start.X - center.X;
            float relStartZ = start.Z - center.Z;
            // c is the squared XZ distance from the start to the center minus radius². It is also
            // the constant term of the quadratic, so its sign alone tells whether the start point
            // is inside.
            float c = relStartX * relStartX + relStartZ * relStartZ - radius * radius;

            // Already overlapping at the start of the sweep: count it as an immediate hit.
            if (c <= 0f)
            {
                return true;
            }

            float dirX = end.X - start.X;
            float dirZ = end.Z - start.Z;
            float a = dirX * dirX + dirZ * dirZ;
            // A segment with almost no XZ movement cannot newly enter the circle, and the
            // start-overlap case was already handled. This guard avoids dividing by a near-zero a.
            if (a < 0.0000000001f)
            {
                return false;
            }

            float b = 2f * (relStartX * dirX + relStartZ * dirZ);
            float discriminant = b * b - 4f * a * c;
            if (discriminant < 0f)
            {
                return false;
            }

            // Smaller root = first entry point into the circle along the path.
            float root = (-b - MathF.Sqrt(discriminant)) / (2f * a);
            if (root < 0f || root > 1f)
            {
                return false;
            }

            t = root;
            return true;
        }

        /// <summary>
        /// True when <paramref name="projectileYAtHit"/> falls within the target's standing band
        /// (from <paramref name="targetBaseY"/> up to <paramref name="targetHeight"/>, widened by
        /// <paramref name="margin"/> on both ends).
        /// </summary>
        public static bool IsWithinVerticalBand(float projectileYAtHit, float targetBaseY, float targetHeight, float margin)
        {
            // The band is inclusive on both ends. A negative margin narrows it, and if the margin
            // exceeds half the height, no Y can pass.
            return projectileYAtHit >= targetBaseY - margin && projectileYAtHit <= targetBaseY + targetHeight + margin;
        }

        /// <summary>
        /// Closest-approach distance (XZ plane) between the projectile segment and the target
        /// center, normalised by <paramref name="combinedRadius"/> so the result is 0 ==
        /// dead-center and 1 == right at the combined collision boundary. Uses the perpendicular
        /// distance to the (infinite) line through the segment rather than the clamped
        /// nearest-point distance — for a sweep that never entered the circle the line
        /// approximation is the better continuous proxy for "how close did this shave past".
        /// </summary>
        public static float ResolveGrazeFraction(Vector3 start, Vector3 end, Vector3 center, float combinedRadius)
        {
            // A zero or negative radius would make the ratio undefined. It returns 0, which counts
            // as dead-center.
            if (combinedRadius <= 0.00001f)
            {
                return 0f;
            }

            float dirX = end.X - start.X;
            float dirZ = end.Z - start.Z;
            float lengthSqr = dirX * dirX + dirZ * dirZ;
            if (lengthSqr < 0.0000000001f)
            {
                // A zero-length sweep has no line direction, so it also reports 0.
                return 0f;
            }

            float toCenterX = center.X - start.X;
            float toCenterZ = center.Z - start.Z;
            float cross = MathF.Abs(toCenterX * dirZ - toCenterZ * dirX);
            // The cross product magnitude is |toCenter|·|dir|·sinθ, so dividing by |dir| gives the
            // perpendicular distance. Example: a start at (0,0), a dir of (4,0) and a center at
            // (2,3) give 12 / 4 = 3.
            float distance = cross / MathF.Sqrt(lengthSqr);

            // Values beyond the combined radius clamp to 1, so every miss farther out reads as a
            // full graze.
            return Math.Clamp(distance / combinedRadius, 0f, 1f);
        }

        // Weights and the pseudo-random threshold roll below encode the sticking probability
        // curve without coupling to a shared RNG.
        private const float StickCenterWeight = 0.6f;
        private const float StickDrawWeight = 0.4f;
        private const float StickJitterSpan = 0.3f;
        private const float StickThreshold = 0.45f;

        /// <summary>
        /// Rolls whether an arrow lodges inside its target. The decision is a weighting of how
        /// close to dead-center the hit was and how long the draw was, feeding a pseudo-random
        /// threshold derived from the projectile's id — same id, same graze, same draw always
        /// resolve identically, so no RNG double-roll.
        /// </summary>
        public static bool ResolveArrowSticks(int projectileId, float grazeFraction, float drawBias)
        {
            // The weights sum to 1, so the probability stays in [0, 1]. A dead-center hit at full
            // draw scores 1.0. A graze of 0.5 with a draw bias of 0.5 scores 0.3 + 0.2 = 0.5,
            // which sticks unless the jitter is below -0.05.
            float probability =
                StickCenterWeight * (1f - Math.Clamp(grazeFraction, 0f, 1f)) +
                StickDrawWeight * Math.Clamp(drawBias, 0f, 1f);

            // Knuth multiplicative hash of the id, finalised with an xor-shift so neighbouring
            // ids don't land on neighbouring thresholds.
            uint hash = (uint)projectileId * 2654435761u;
            // The cast to uint and the uint multiplications wrap on overflow rather than throw,
            // because this is unchecked unsigned arithmetic. Negative ids still hash
            // deterministically.
            hash ^= hash >> 13;
            hash *= 2246822519u;
            hash ^= hash >> 16;

            // Low 16 bits of the hash map to [0, 1], then shift to [-0.5, 0.5] and scale by the
            // span, so the threshold jitter lies in [-0.15, 0.15]. Example: a masked value of
            // 0xFFFF gives +0.15, and 0 gives -0.15.
            float threshold = ((hash & 0xFFFFu) / 65535f - 0.5f) * StickJitterSpan;

            // Even at probability 0 the best jitter only reaches 0.15, under the 0.45 threshold,
            // so a full graze with no draw never sticks. At probability 0.6 or more the worst
            // jitter still leaves 0.45, so such hits always stick.
            return probability + threshold >= StickThreshold;
        }

        /// <summary>
        /// Where a lodged arrow's HitPosition should sit — the entry impact point kept at its
        /// original height, but pulled onto the target's collision boundary along the line
        /// from the target center through that impact point.
        ///
        /// Falls back to <paramref name="targetCenter"/> unchanged when the impact point sits on
        /// top of the cylinder's vertical axis (no radial direction to surface along).
        /// </summary>
        public static Vector3 ResolveSurfaceHitPosition(Vector3 impactPoint, Vector3 targetCenter, float targetRadius)
        {
            float radialX = impactPoint.X - targetCenter.X;
            float radialZ = impactPoint.Z - targetCenter.Z;
            float len = MathF.Sqrt(radialX * radialX + radialZ * radialZ);
            if (len < 0.00001f)
            {
                // The returned point uses the center's Y, not the impact's height, only in this
                // fallback.
                return targetCenter;
            }

            // A negative radius is clamped to 0, which places the arrow on the target's axis at
            // the impact height. Example: an impact 2 units out on a radius of 0.5 is scaled by
            // 0.25.
            float scale = MathF.Max(0f, targetRadius) / len;
            return new Vector3(
                targetCenter.X + radialX * scale,
                impactPoint.Y,
                targetCenter.Z + radialZ * scale);
        }
    }
}
