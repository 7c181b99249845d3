/*
 * Wraps shader source text as a Stride compute color and finds that text for a shader spec. The
 * text is looked for first as a file relative to the application base directory, then as an
 * embedded assembly resource, and each success is cached by file name under a lock. The color's
 * equality and hash use the class name and exact source text, so two colors built from the same
 * shader compare equal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Stride.Rendering.Materials;
using Stride.Rendering.Materials.ComputeColors;
using Stride.Shaders;
using StrideVfxForge.Core;

namespace StrideVfxForge.Stride
{
    internal sealed class ForgeParticleShaderColor : ComputeColor
    {
        private readonly string _className;
        private readonly string _sourceCode;
        private readonly int _hashCode;

        public ForgeParticleShaderColor(string className, string sourceCode)
        {
            _className = className;
            _sourceCode = sourceCode;
            // Hash is computed once from the same two strings that Equals compares ordinally,
            // keeping the two consistent.
            _hashCode = HashCode.Combine(className, sourceCode);
        }

        public override ShaderSource GenerateShaderSource(
            ShaderGeneratorContext context,
            MaterialComputeColorKeys baseKeys)
        {
            // The shader class is emitted straight from the held source text, not looked up by
            // name alone.
            return new ShaderClassString(_className, _sourceCode);
        }

        public override string ToString()
        {
            return _className;
        }

        public override int GetHashCode()
        {
            return _hashCode;
        }

        public override bool Equals(object obj)
        {
            return obj is ForgeParticleShaderColor other
                && string.Equals(_className, other._className, StringComparison.Ordinal)
                && string.Equals(_sourceCode, other._sourceCode, StringComparison.Ordinal);
        }
    }

    internal static class ForgeParticleShaderSources
    {
        private const string ResourcePrefix = "StrideVfxForge.Stride.Assets.Shaders.";
        private static readonly Dictionary<string, string> SourceCache =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public static ForgeParticleShaderColor Create(ShaderEffectSpec shader)
        {
            return new ForgeParticleShaderColor(shader.EffectName, ResolveSource(shader));
        }

        private static string ResolveSource(ShaderEffectSpec shader)
        {
            // The cache key is the last path segment, e.g. "Assets/Shaders/Spark.sdsl" gives
            // "Spark.sdsl"; an empty path, or one ending in a separator, falls back to the effect
            // name plus ".sdsl".
            var sdslPath = shader.SdslPath ?? string.Empty;
            var fileName = Path.GetFileName(sdslPath);
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = shader.EffectName + ".sdsl";

            // Because the key is the file name only, specs with different folders but the same
            // file name share whichever text loaded first.
            lock (SourceCache)
            {
                if (SourceCache.TryGetValue(fileName, out var cached))
                    return cached;

                var loaded = TryReadOutputSource(sdslPath, fileName)
                    ?? TryReadEmbeddedSource(fileName);
                // Whitespace-only text counts as missing; failures are not cached, so a later call
                // looks again.
                if (string.IsNullOrWhiteSpace(loaded))
                    throw new FileNotFoundException("Forge particle shader source '" + fileName + "' was not found.");

                SourceCache[fileName] = loaded;
                return loaded;
            }
        }

        private static string TryReadOutputSource(string sdslPath, string fileName)
        {
            foreach (var candidate in CandidateOutputPaths(sdslPath, fileName))
            {
                if (File.Exists(candidate))
                    return File.ReadAllText(candidate);
            }
            return null;
        }

        private static IEnumerable<string> CandidateOutputPaths(string sdslPath, string fileName)
        {
            var baseDirectory = AppContext.BaseDirectory;
            // Candidates in order: the spec path under the base directory with forward slashes
            // converted, then Assets/Shaders, then the base directory itself; an absolute spec
            // path is used as is by Path.Combine.
            yield return Path.Combine(baseDirectory, sdslPath.Replace('/', Path.DirectorySeparatorChar));
            yield return Path.Combine(baseDirectory, "Assets", "Shaders", fileName);
            yield return Path.Combine(baseDirectory, fileName);
        }

        private static string TryReadEmbeddedSource(string fileName)
        {
            // The resource name is the fixed prefix plus the file name; a null stream means no
            // such resource.
            using var stream = typeof(ForgeParticleShaderSources).Assembly.GetManifestResourceStream(
                ResourcePrefix + fileName);
            if (stream == null)
                return null;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
