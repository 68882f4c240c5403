/*
 * Stand-in for the game's advertising around the pitch, built by StadiumBuilder.Setup: a board
 * every 10 m along both touchlines (the dugouts' stretch left free) and behind both goals, each with
 * its own "FM/Adboards/Adboard" material; the centre board in the middle of the dugouts' touchline,
 * in two halves split by the halfway line; and a "Static Ad Material" hoarding along the front of
 * each main and end stand. The adverts are the home club's images ("adverts" in the game data), laid
 * one after another along the boards; with none the boards stay grey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FM.Graphics.StadiumBuilder
{
    internal static class Placas
    {
        internal static void Montar(Transform raiz, Stadium st, float meiaL, float meioC)
        {
            var anuncios = Anuncios();
            int nAd = 0;
            // Board n shows advert n (and the next one as its second advert), round the list.
            Material Mat(string nome, string shader)
            {
                var m = Construtor.Mat(nome, shader);
                if (anuncios.Count == 0) { m.SetTexture("_BaseMap", Texture2D.grayTexture); return m; }
                m.SetTexture("_BaseMap", anuncios[nAd % anuncios.Count]);
                if (m.HasProperty("_AdTexture2")) m.SetTexture("_AdTexture2", anuncios[(nAd + 1) % anuncios.Count]);
                if (m.HasProperty("_HasTwoAds")) m.SetFloat("_HasTwoAds", anuncios.Count > 1 ? 1f : 0f);
                return m;
            }
            void Placa(Transform pai, Vector3 onde, Vector3 tamanho)
            {
                Construtor.Caixa($"Adboard_{nAd}", pai, onde, tamanho, Mat("Static Ad Material", "FM/Adboards/Adboard"));
                nAd++;
            }

            // Boards: along both touchlines and behind both goals, 1 m high, 2 m in front of the stands.
            var ads = new GameObject("Adboards");
            ads.transform.SetParent(raiz, false);
            for (float z = -meioC + 5; z <= meioC - 5; z += 10)
            {
                Placa(ads.transform, new Vector3(-meiaL - 4, 0.5f, z), new Vector3(0.1f, 1, 9.6f));
                if (Math.Abs(z) > 12) Placa(ads.transform, new Vector3(meiaL + 4, 0.5f, z), new Vector3(0.1f, 1, 9.6f));
            }
            for (float x = -meiaL + 5; x <= meiaL - 5; x += 10)
            {
                Placa(ads.transform, new Vector3(x, 0.5f, -meioC - 4.5f), new Vector3(9.6f, 1, 0.1f));
                Placa(ads.transform, new Vector3(x, 0.5f, meioC + 4.5f), new Vector3(9.6f, 1, 0.1f));
            }
            // The centre board between the dugouts: two halves, one each side of the halfway line.
            foreach (var z in new[] { -2.4f, 2.4f })
                Placa(ads.transform, new Vector3(meiaL + 4, 0.5f, z), new Vector3(0.1f, 1, 4.7f));

            // Stand hoardings: along the front of each main and end stand, facing the pitch.
            foreach (var d in st.Todas)
            {
                var degraus = d.StandInstance?.Find("Chairs_Seating");
                if (d.m_capacity <= 0 || d.Stand?.m_standType == StandType.Corner || degraus == null) continue;
                var b = degraus.GetComponent<MeshFilter>()!.sharedMesh!.bounds;
                Construtor.Caixa("StandAdboard", d.StandInstance!, new Vector3(0, 1.2f, -b.size.z / 2 - 0.15f),
                    new Vector3(b.size.x * 0.9f, 0.8f, 0.1f), Mat("Static Ad Material_Stand", "Universal Render Pipeline/Lit"));
                nAd++;
            }
        }

        /// <summary>The home club's advert images, loaded as textures named after their files.</summary>
        private static List<Texture2D> Anuncios()
        {
            var casa = Jogo.Partida.Atual?.Cores.HomeTeamUniqueID ?? 0;
            var clube = casa != 0 ? SI.Bindable.Loja.ClubePorId(casa) : null;
            var lista = new List<Texture2D>();
            foreach (var arquivo in clube != null ? SI.Bindable.Loja.ArquivosDosAnuncios(clube) : Enumerable.Empty<string>())
            {
                if (!File.Exists(arquivo)) continue;
                var t = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(arquivo) };
                if (t.LoadImage(File.ReadAllBytes(arquivo))) lista.Add(t);
            }
            return lista;
        }
    }
}
