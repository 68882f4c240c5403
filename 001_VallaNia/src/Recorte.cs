/*
 * Camera cut-away for mesh stadiums: the mesh side parts named lado_<slot> register here when the
 * mesh is mounted. Every frame the component on the mesh root takes the camera position in the
 * mesh frame and switches each side that lies between the camera and the pitch to shadows-only,
 * so the pitch stays in view while the stand still casts its shadow; sides the camera is not
 * behind are drawn normally. Limpar drops the registered parts before a new mesh.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace VallaNia;

/// <summary>Recorte de câmera: o lado da malha que fica entre a câmera e o campo some (só a
/// sombra fica).</summary>
public sealed class Recorte : MonoBehaviour
{
    internal static bool Ligado;

    /// <summary>Um lado da malha: para onde ele fica (sinal em x e em z; 0 = não conta).</summary>
    private sealed class Lado
    {
        public Renderer R;
        public float Sx, Sz;
        public bool Escondido;
    }
    private static readonly List<Lado> _lados = new();

    // top fica em -x, bottom em +x, left em -z, right em +z.
    private static readonly Dictionary<string, (float Sx, float Sz)> Sinais = new()
    {
        ["lado_top"] = (-1f, 0f), ["lado_bottom"] = (1f, 0f),
        ["lado_left"] = (0f, -1f), ["lado_right"] = (0f, 1f),
        ["lado_topLeft"] = (-1f, -1f), ["lado_topRight"] = (-1f, 1f),
        ["lado_bottomLeft"] = (1f, -1f), ["lado_bottomRight"] = (1f, 1f),
    };

    private static Camera _cam;
    private static float _proximaBusca;
    private static int _trocas;

    public Recorte(IntPtr p) : base(p) { }

    internal static void Limpar()
    {
        _lados.Clear();
        _cam = null;
        _trocas = 0;
    }

    /// <summary>Fica com a parte se ela é um lado da malha (lado_top, lado_topLeft, ...).</summary>
    internal static bool Registrar(GameObject parte)
    {
        if (parte == null || !Sinais.TryGetValue(parte.name, out var s)) return false;
        var r = parte.GetComponent<MeshRenderer>();
        if (r == null) return false;
        _lados.Add(new Lado { R = r, Sx = s.Sx, Sz = s.Sz });
        return true;
    }

    private void LateUpdate()
    {
        if (_lados.Count == 0) return;
        try
        {
            // Procura a câmera no máximo uma vez por segundo, como o TetoCamera.
            if (_cam == null || !_cam.isActiveAndEnabled)
            {
                if (Time.unscaledTime < _proximaBusca) return;
                _proximaBusca = Time.unscaledTime + 1f;
                _cam = Camera.main;
                if (_cam == null)
                {
                    var go = GameObject.Find("MainCamera");
                    _cam = go != null ? go.GetComponent<Camera>() : null;
                }
                if (_cam == null) return;
            }

            // A câmera no espaço da malha (a raiz), com as linhas do campo do jogo.
            var c = transform.InverseTransformPoint(_cam.transform.position);
            float mx = CampoDoJogo.MeiaLargura, mz = CampoDoJogo.MeioComprimento;
            foreach (var lado in _lados)
            {
                if (lado.R == null) continue;
                // O lado esconde quando a câmera está além de todas as linhas dele (o canto,
                // além das duas).
                bool esconde = (lado.Sx == 0 || lado.Sx * c.x > mx) && (lado.Sz == 0 || lado.Sz * c.z > mz);
                if (esconde == lado.Escondido) continue;
                lado.Escondido = esconde;
                lado.R.shadowCastingMode = esconde ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
                if (++_trocas <= 30) Plugin.L.LogInfo($"recorte: {lado.R.gameObject.name} {(esconde ? "escondido" : "visível")} câmera=({c.x:0.0}, {c.y:0.0}, {c.z:0.0})");
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("recorte: " + e.Message);
            _lados.Clear();
        }
    }
}
