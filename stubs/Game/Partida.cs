/*
 * Stand-in for the game's match side: the match setup and frames (FM.Match), the commentary
 * events (FM.MatchTypes), the 3D match builder, the stadium API and the match UI component,
 * team logos (FM.Graphics.Utility.LogoLoader, SI.MatchTypes.Logo), and the match engine that
 * the host drives (MotorDaPartida).
 *
 * Start of a match, in the game's order: once the game has read the match interface (stadium
 * setup, colours, match info), MotorDaPartida.Iniciar makes the MatchSetup, whose players come
 * from the squads of the loaded game data (SI.Bindable.Loja), puts Match3DBuilder, StadiumAPI and
 * FMMatchUIComponent on a "Match" object in the match scene, and calls
 * Match3DBuilder.Initialise(ref setup), which builds the stadium from the setup with the scene's
 * StadiumBuilder, then StadiumAPI.Initialise(ref setup). Every frame StadiumAPI calls
 * MatchTick(ref frame), which brings the frame up to the engine, and FMMatchUIComponent shows the
 * engine's frame. The host moves the match on with ApitoInicial, Minuto, Gol, Substituicao, Var,
 * Evento and ApitoFinal, and ends it with Encerrar.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FM.MatchTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Bindable;
using SI.Match;
using UnityEngine;

namespace FM.MatchTypes
{
    /// <summary>Kinds of commentary event (the ones the match engine stand-in raises).</summary>
    public enum CommentaryEventID
    {
        EventKickOff,
        EventFinalWhistle,
        EventScored,
        EventScoredPenalty,
        EventOwnGoal,
        EventSubstitution,
        EventTeamWillWinTitleWithCurrentResult,
        EventVarPreDecisionWasItAGoal,
        EventVarPreDecisionWasItOffside,
        EventVarPreDecisionPenalty,
        EventVarPreDecisionWasItAHandball,
        EventVarPreDecisionClearCardButWhatColour,
        EventVarPreDecisionWasItAFoul,
        EventVarResultRefIsGoal,
        EventVarResultRefIsNotGoalFoul,
        EventVarResultRefIsNotGoalOffside,
        EventVarResultRefIsPenalty,
        EventVarResultRefIsNotPenalty,
        EventVarResultFoulNotInTheBox,
        EventVarResultRefGivesRedCard,
        EventVarResultRefGivesYellowCard,
        EventVarResultRefGivesNoCard,
        EventVarResultRefDropsBall,
    }

    /// <summary>One commentary event and the players it names (substitutions: incoming, then outgoing).</summary>
    public struct CommentaryEvent
    {
        public CommentaryEventID CommentaryEventID;
        public Il2CppStructArray<int> PlayerUniqueIDs;
    }
}

namespace SI.MatchTypes
{
    /// <summary>A loaded team logo: its texture and the part of it the logo covers.</summary>
    public sealed class Logo : Il2CppSystem.Object
    {
        private readonly Texture2D _textura;
        internal Logo(Texture2D textura)
        {
            _textura = textura;
            AspectRatio = (float)textura.width / textura.height;
        }
        public Texture2D GetTexture() => _textura;
        public Vector2 Scale { get; } = Vector2.one;
        public Vector2 Offset { get; } = Vector2.zero;
        public float AspectRatio { get; }
    }
}

namespace FM.Graphics.Utility
{
    using SI.MatchTypes;

    public static class LogoLoader
    {
        /// <summary>
        /// Coroutine: a frame later, loads the logo image of the team (or club) with that id,
        /// else of alternativeId, and hands it to onLoaded (null when neither has one). The
        /// colours are those of the game's drawn default crest, which the stand-in has none of.
        /// </summary>
        public static Il2CppSystem.Collections.IEnumerator LoadTeamLogoAsync(long teamId, long alternativeId,
            Color background, Color foreground, Color outline, Il2CppSystem.Action<Logo> onLoaded) =>
            new Il2CppSystem.Collections.EnumeratorGerenciado(Carregar(teamId, alternativeId, onLoaded));

        private static IEnumerator Carregar(long teamId, long alternativeId, Il2CppSystem.Action<Logo> onLoaded)
        {
            yield return null;
            Logo? logo = null;
            foreach (var id in new[] { teamId, alternativeId })
            {
                var clube = id > 0 ? Loja.ClubePorId(id) : null;
                var arquivo = clube != null ? Loja.ArquivoDoLogo(clube) : null;
                if (arquivo == null || !System.IO.File.Exists(arquivo)) continue;
                var tex = new Texture2D(2, 2) { name = System.IO.Path.GetFileNameWithoutExtension(arquivo) };
                if (!tex.LoadImage(System.IO.File.ReadAllBytes(arquivo))) { UnityEngine.Object.Destroy(tex); continue; }
                logo = new Logo(tex);
                break;
            }
            onLoaded?.Invoke(logo!);
        }
    }
}

namespace FM.Match
{
    /// <summary>One state of the match as the engine reports it.</summary>
    public struct MatchFrame
    {
        public Il2CppSystem.Collections.Generic.List<CommentaryEvent> CommentaryEvents;
        /// <summary>Index of the last event that has happened by this frame (-1: none).</summary>
        public int CurrentLastEventIndex;
        /// <summary>Match clock in seconds.</summary>
        public float CurrentTime;
        /// <summary>Added time announced for the current half, in minutes.</summary>
        public int InjuryTime;
        public int HomeGoals;
        public int AwayGoals;
    }

    /// <summary>A person on the match (player of team 0 = home or 1 = away).</summary>
    public struct MatchEntity
    {
        public int uniqueID;
        public int teamIndex;
        public int shirtNumber;
        public EntityKind kind;
        public bool isWearingTracksuit;
        public bool isWearingGoalKeeperKit;
        public string billboardName;
        public string shirtName;
    }

    public struct MatchUniqueIds
    {
        /// <summary>UniqueId of the user's team.</summary>
        public long teamUniqueId;
    }

    /// <summary>What the 3D match is built from.</summary>
    public sealed class MatchSetup : Il2CppSystem.Object
    {
        public MatchEntity[] Entities { get; set; } = Array.Empty<MatchEntity>();
        public MatchInfo MatchInfo { get; set; }
        public MatchStadiumSetup Stadium { get; set; }
        public StadiumColouringData StadiumColouringData { get; set; }
        public MatchUniqueIds UniqueIds { get; set; }
    }

    /// <summary>Builds the 3D match: the stadium from the setup.</summary>
    public sealed class Match3DBuilder : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialise(ref MatchSetup setup)
        {
            var construtor = UnityEngine.Object.FindFirstObjectByType<FM.Graphics.StadiumBuilder.StadiumBuilder>();
            if (construtor == null) { Debug.LogWarning("Match3DBuilder: cena sem StadiumBuilder, estádio não montado"); return; }
            construtor.Setup(setup.Stadium.stadiumSetupInfo);
        }
    }

    /// <summary>The match screen's component; holds the frame it shows.</summary>
    public sealed class FMMatchUIComponent : MonoBehaviour
    {
        public MatchFrame m_currentMatchFrame { get; set; }

        private void Update()
        {
            if (MotorDaPartida.Setup != null) m_currentMatchFrame = MotorDaPartida.Quadro();
        }
    }

    /// <summary>
    /// The match engine: the host's side of the match. It holds the score, the clock, the
    /// commentary feed and who is on the pitch; frames are read from it.
    /// </summary>
    public static class MotorDaPartida
    {
        private static readonly Il2CppSystem.Collections.Generic.List<CommentaryEvent> _eventos = new();
        private static readonly List<(float quando, CommentaryEvent ev, bool anulaGol)> _agendados = new();
        private static readonly HashSet<int> _emCampo = new();
        private static int _casa, _fora, _acrescimo, _tempos;
        private static float _tempo;
        private static bool? _ultimoGolCasa;
        private static GameObject? _objeto;

        /// <summary>The setup of the match being played (null: none).</summary>
        public static MatchSetup? Setup { get; private set; }

        /// <summary>
        /// Starts a match from what the game read of the match interface: takes both squads from
        /// the loaded game data and initialises the 3D match (which builds the stadium).
        /// </summary>
        public static MatchSetup Iniciar(MatchStadiumSetup estadio, StadiumColouringData cores, MatchInfo info)
        {
            Encerrar();
            var setup = new MatchSetup
            {
                Stadium = estadio,
                StadiumColouringData = cores,
                MatchInfo = info,
                Entities = Elenco(0, (long)cores.HomeTeamUniqueID).Concat(Elenco(1, (long)cores.AwayTeamUniqueID)).ToArray(),
                UniqueIds = new MatchUniqueIds { teamUniqueId = Loja.Usuario?.TimeId ?? 0 },
            };
            foreach (var e in setup.Entities) if (!e.isWearingTracksuit) _emCampo.Add(e.uniqueID);

            _objeto = new GameObject("Match");
            // In the match scene, under the stadium's root, so it goes when the scene unloads.
            var raiz = UnityEngine.Object.FindFirstObjectByType<FM.Graphics.StadiumBuilder.StadiumBuilder>()?.transform.root;
            if (raiz != null) _objeto.transform.SetParent(raiz, false);
            var construtor = _objeto.AddComponent<Match3DBuilder>();
            var api = _objeto.AddComponent<Stadium.StadiumAPI>();
            _objeto.AddComponent<FMMatchUIComponent>();
            construtor.Initialise(ref setup);
            api.Initialise(ref setup);
            Setup = setup;
            return setup;
        }

        private static IEnumerable<MatchEntity> Elenco(int lado, long time) =>
            (Loja.ClubePorId(time)?.Jogadores ?? new List<Loja.Jogador>()).Select(j => new MatchEntity
            {
                uniqueID = j.Id, teamIndex = lado, shirtNumber = j.Numero, kind = EntityKind.Player,
                isWearingTracksuit = j.Reserva, isWearingGoalKeeperKit = j.Goleiro,
                billboardName = j.Nome, shirtName = j.NomeCamisa ?? j.Nome,
            });

        /// <summary>The frame of the engine's current state.</summary>
        public static MatchFrame Quadro() => new()
        {
            CommentaryEvents = _eventos,
            CurrentLastEventIndex = _eventos.Count - 1,
            CurrentTime = _tempo,
            InjuryTime = _acrescimo,
            HomeGoals = _casa,
            AwayGoals = _fora,
        };

        /// <summary>Raises the events whose time has come (StadiumAPI.MatchTick calls it each frame).</summary>
        internal static void Passo()
        {
            foreach (var a in _agendados.Where(a => a.quando <= Time.time).ToList())
            {
                _agendados.Remove(a);
                // The review took the goal back: the score drops.
                if (a.anulaGol && _ultimoGolCasa is bool casa) { if (casa) _casa--; else _fora--; _ultimoGolCasa = null; }
                _eventos.Add(a.ev);
            }
        }

        /// <summary>A commentary event naming those players.</summary>
        public static void Evento(CommentaryEventID id, params int[] jogadores)
        {
            if (Setup == null) throw new InvalidOperationException("nenhuma partida em jogo");
            _eventos.Add(new CommentaryEvent { CommentaryEventID = id, PlayerUniqueIDs = jogadores });
        }

        /// <summary>Kick-off of a half: the clock goes to 0' or 45' and the added time is cleared.</summary>
        public static void ApitoInicial()
        {
            if (Setup == null) throw new InvalidOperationException("nenhuma partida em jogo");
            // Halves and extra-time periods start at 0', 45', 90' and 105'.
            _tempo = _tempos < 4 ? new[] { 0f, 45f, 90f, 105f }[_tempos] * 60f : _tempo;
            _tempos++;
            _acrescimo = 0;
            Evento(CommentaryEventID.EventKickOff);
        }

        /// <summary>The match clock at that minute; acrescimo &gt; 0 announces added time.</summary>
        public static void Minuto(float minuto, int acrescimo = 0)
        {
            _tempo = minuto * 60f;
            if (acrescimo > 0) _acrescimo = acrescimo;
        }

        /// <summary>
        /// A goal for the side; the scorer is the named player of that side, else the last of
        /// its players on the pitch who is not the keeper. Returns the scorer's id.
        /// </summary>
        public static int Gol(bool casa, string? jogador = null)
        {
            var autor = Jogador(casa, jogador, emCampo: true) ?? throw new InvalidOperationException($"sem jogador para o gol ({jogador})");
            if (casa) _casa++; else _fora++;
            _ultimoGolCasa = casa;
            Evento(CommentaryEventID.EventScored, autor.uniqueID);
            return autor.uniqueID;
        }

        /// <summary>
        /// A substitution for the side: the named (else the first) player in a tracksuit comes on
        /// for the named (else the last outfield) player on the pitch. Returns both ids.
        /// </summary>
        public static (int entra, int sai) Substituicao(bool casa, string? entra = null, string? sai = null)
        {
            var e = Jogador(casa, entra, emCampo: false) ?? throw new InvalidOperationException($"sem reserva para entrar ({entra})");
            var s = Jogador(casa, sai, emCampo: true) ?? throw new InvalidOperationException($"sem jogador para sair ({sai})");
            _emCampo.Remove(s.uniqueID);
            _emCampo.Add(e.uniqueID);
            Evento(CommentaryEventID.EventSubstitution, e.uniqueID, s.uniqueID);
            return (e.uniqueID, s.uniqueID);
        }

        private static MatchEntity? Jogador(bool casa, string? nome, bool emCampo)
        {
            var lado = (Setup?.Entities ?? Array.Empty<MatchEntity>())
                .Where(x => x.kind == EntityKind.Player && x.teamIndex == (casa ? 0 : 1) && _emCampo.Contains(x.uniqueID) == emCampo).ToList();
            if (!string.IsNullOrEmpty(nome))
            {
                var n = lado.FirstOrDefault(x => string.Equals(x.billboardName, nome, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.shirtName, nome, StringComparison.OrdinalIgnoreCase));
                return n.billboardName != null ? n : null;
            }
            if (emCampo) lado = lado.Where(x => !x.isWearingGoalKeeperKit).ToList();
            if (lado.Count == 0) return null;
            return emCampo ? lado[^1] : lado[0];
        }

        /// <summary>
        /// A video review: the question now, the referee's answer segundos later. An answer that
        /// rules a goal out (RefIsNotGoal…) takes the last goal back.
        /// </summary>
        public static void Var(string pergunta = "WasItAGoal", string resposta = "RefIsGoal", float segundos = 5f)
        {
            if (!Enum.TryParse<CommentaryEventID>("EventVarPreDecision" + pergunta, out var p))
                throw new ArgumentException($"VAR: pergunta desconhecida {pergunta}");
            if (!Enum.TryParse<CommentaryEventID>("EventVarResult" + resposta, out var r))
                throw new ArgumentException($"VAR: resposta desconhecida {resposta}");
            Evento(p);
            _agendados.Add((Time.time + segundos, new CommentaryEvent { CommentaryEventID = r, PlayerUniqueIDs = Array.Empty<int>() },
                resposta.StartsWith("RefIsNotGoal", StringComparison.Ordinal)));
        }

        public static void ApitoFinal() => Evento(CommentaryEventID.EventFinalWhistle);

        /// <summary>The match is over: its objects go and the engine starts clean.</summary>
        public static void Encerrar()
        {
            if (_objeto != null) UnityEngine.Object.Destroy(_objeto);
            _objeto = null;
            Setup = null;
            _eventos.Clear();
            _agendados.Clear();
            _emCampo.Clear();
            _casa = _fora = _acrescimo = _tempos = 0;
            _tempo = 0f;
            _ultimoGolCasa = null;
        }
    }
}

namespace FM.Match.Stadium
{
    /// <summary>The stadium's side of the match: its setup, the crowd, and the engine's frames.</summary>
    public sealed class StadiumAPI : MonoBehaviour
    {
        public MatchSetup? m_matchSetup { get; private set; }
        public FM.Graphics.Crowd.CrowdController? m_crowdController { get; private set; }
        public MatchFrame m_currentMatchFrame { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialise(ref MatchSetup setup)
        {
            m_matchSetup = setup;
            m_crowdController = UnityEngine.Object.FindFirstObjectByType<FM.Graphics.Crowd.CrowdController>();
            m_currentMatchFrame = MotorDaPartida.Quadro();
        }

        /// <summary>One match tick: the frame moves on to the engine's current state.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MatchTick(ref MatchFrame frame)
        {
            MotorDaPartida.Passo();
            frame = MotorDaPartida.Quadro();
        }

        private void Update()
        {
            if (m_matchSetup == null || MotorDaPartida.Setup != m_matchSetup) return;
            var quadro = m_currentMatchFrame;
            MatchTick(ref quadro);
            m_currentMatchFrame = quadro;
        }
    }
}
