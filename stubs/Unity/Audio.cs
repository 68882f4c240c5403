/*
 * Stand-in for UnityEngine's audio: AudioClip (samples decoded from WAV; OGG and MP3 are refused
 * by the loader, see Rede.cs), AudioSource playing a clip on the frame loop's unscaled clock
 * (no sound device: GetOutputData gives the samples playing now, scaled by volume), AudioType
 * and AudioSettings.
 */
using System;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum AudioType { MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public struct AudioConfiguration
    {
        public int sampleRate;
    }

    public static class AudioSettings
    {
        /// <summary>Unity's default mixer rate; the stand-in mixes nothing, it only plays clocks.</summary>
        private static AudioConfiguration _config = new() { sampleRate = 48000 };
        public static AudioConfiguration GetConfiguration() => _config;
    }

    /// <summary>Samples of a decoded sound, interleaved by channel, values -1..1.</summary>
    internal sealed record Som(float[] Amostras, int Canais, int Frequencia)
    {
        public int Quadros => Amostras.Length / Canais;

        /// <summary>Decodes a RIFF/WAVE file: PCM 8, 16, 24 or 32 bit, or 32-bit float.</summary>
        public static Som DeWav(byte[] d)
        {
            if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE")
                throw new FormatException("não é um arquivo WAV");
            int formato = 0, canais = 0, taxa = 0, bits = 0;
            for (int p = 12; p + 8 <= d.Length;)
            {
                string id = Encoding.ASCII.GetString(d, p, 4);
                int tam = BitConverter.ToInt32(d, p + 4), ini = p + 8;
                if (tam < 0 || ini + tam > d.Length) tam = d.Length - ini;
                if (id == "fmt " && tam >= 16)
                {
                    formato = BitConverter.ToUInt16(d, ini);
                    canais = BitConverter.ToUInt16(d, ini + 2);
                    taxa = BitConverter.ToInt32(d, ini + 4);
                    bits = BitConverter.ToUInt16(d, ini + 14);
                    if (formato == 0xFFFE && tam >= 26) formato = BitConverter.ToUInt16(d, ini + 24); // extensible: sub-format
                }
                else if (id == "data")
                {
                    if (canais <= 0 || taxa <= 0) throw new FormatException("WAV sem 'fmt ' antes de 'data'");
                    if (!(formato == 1 && bits is 8 or 16 or 24 or 32) && !(formato == 3 && bits == 32))
                        throw new FormatException($"WAV formato {formato} com {bits} bits não suportado");
                    int passo = bits / 8, n = tam / passo;
                    var a = new float[n - n % canais];
                    for (int i = 0; i < a.Length; i++)
                    {
                        int o = ini + i * passo;
                        a[i] = formato == 3 ? BitConverter.ToSingle(d, o) : bits switch
                        {
                            8 => (d[o] - 128) / 128f,
                            16 => BitConverter.ToInt16(d, o) / 32768f,
                            24 => ((d[o] | d[o + 1] << 8 | d[o + 2] << 16) << 8 >> 8) / 8388608f,
                            _ => BitConverter.ToInt32(d, o) / 2147483648f,
                        };
                    }
                    return new Som(a, canais, taxa);
                }
                p = ini + tam + (tam & 1);
            }
            throw new FormatException("WAV sem bloco 'data'");
        }
    }

    public sealed class AudioClip : Object
    {
        internal readonly Som Som;
        internal AudioClip(string nome, Som som) { name = nome; Som = som; }
        /// <summary>Duration in seconds.</summary>
        public float length => (float)Som.Quadros / Som.Frequencia;
    }

    public sealed class AudioSource : Behaviour
    {
        private bool _tocando;
        private float _inicio;

        public AudioSource() { }
        public AudioSource(IntPtr p) : base(p) { }

        public AudioClip? clip { get; set; }
        public float volume { get; set; } = 1f;
        /// <summary>0 = 2D, 1 = 3D (kept; there is no listener to place).</summary>
        public float spatialBlend { get; set; }
        public bool loop { get; set; }

        public void Play()
        {
            _inicio = Time.unscaledTime;
            _tocando = clip != null;
        }

        /// <summary>Seconds into the clip (wrapping when looping).</summary>
        private float Posicao => clip == null ? 0f : loop ? (Time.unscaledTime - _inicio) % clip.length : Time.unscaledTime - _inicio;

        public bool isPlaying => _tocando && clip != null && isActiveAndEnabled && (loop || Posicao < clip.length);

        /// <summary>The last samples.Length samples of the channel played up to now, times volume.</summary>
        public void GetOutputData(Il2CppStructArray<float> samples, int channel)
        {
            int n = samples.Length;
            if (!isPlaying) { for (int i = 0; i < n; i++) samples[i] = 0f; return; }
            var som = clip!.Som;
            int ch = Math.Clamp(channel, 0, som.Canais - 1);
            int agora = (int)(Posicao * som.Frequencia);
            for (int i = 0; i < n; i++)
            {
                int q = agora - n + 1 + i;
                if (loop && q < 0) q += som.Quadros;
                samples[i] = q >= 0 && q < som.Quadros ? som.Amostras[q * som.Canais + ch] * volume : 0f;
            }
        }
    }
}
