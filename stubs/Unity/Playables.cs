// Stand-in for UnityEngine.Playables and UnityEngine.Animations' playable graph types: plain holders. A graph
// holds its outputs and clip playables with their time, speed and weight; a playing graph hands its target animator
// its clips, at their playables' times, and their root motion.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    /// <summary>A graph of playables feeding outputs.</summary>
    public struct PlayableGraph
    {
        /// <summary>What the graph holds.</summary>
        internal sealed class Data
        {
            public string Name;
            public bool Playing, Destroyed;
            public readonly List<PlayableHandle.Data> Playables = new List<PlayableHandle.Data>();
            public readonly List<PlayableOutput.Data> Outputs = new List<PlayableOutput.Data>();
        }

        internal readonly Data _data;

        PlayableGraph(Data data) { _data = data; }

        /// <summary>The graphs made and not destroyed.</summary>
        static readonly List<Data> s_graphs = new List<Data>();

        /// <summary>A new, stopped graph.</summary>
        public static PlayableGraph Create(string name)
        {
            var data = new Data { Name = name };
            s_graphs.Add(data);
            return new PlayableGraph(data);
        }

        /// <summary>Stand-in only: the root motion the playing graphs give <paramref name="target"/>: each output's clip's
        /// average velocity (body space, m/s) and turn (degrees/s), times its playable's speed and the output's weight;
        /// and the outputs' summed weight.</summary>
        internal static void RootMotionInto(Animator target, out Vector3 velocity, out float yaw, out float weight)
        {
            velocity = Vector3.zero;
            yaw = weight = 0f;
            foreach (var (source, output) in Playing(target))
            {
                float share = output.Weight * (float)source.Speed;
                velocity += source.Clip.averageSpeed * share;
                yaw += source.Clip.averageAngularSpeed * share;
                weight += output.Weight;
            }
        }

        /// <summary>Stand-in only: the clips the playing graphs play into <paramref name="target"/>, each at its
        /// playable's time and with its output's weight.</summary>
        internal static IEnumerable<(AnimationClip Clip, float Time, float Weight)> ClipsInto(Animator target)
        {
            foreach (var (source, output) in Playing(target)) yield return (source.Clip, (float)source.Time, output.Weight);
        }

        static IEnumerable<(PlayableHandle.Data Source, PlayableOutput.Data Output)> Playing(Animator target)
        {
            foreach (Data graph in s_graphs)
            {
                if (!graph.Playing) continue;
                foreach (PlayableOutput.Data output in graph.Outputs)
                {
                    PlayableHandle.Data source = output.Source._data;
                    if (output.Target == target && source != null && !source.Destroyed && source.Clip != null) yield return (source, output);
                }
            }
        }

        /// <summary>Starts playing the graph.</summary>
        public void Play()
        {
            Live().Playing = true;
        }

        /// <summary>Destroys the graph with its playables and outputs.</summary>
        public void Destroy()
        {
            Data d = Live();
            d.Destroyed = true;
            d.Playing = false;
            s_graphs.Remove(d);
            foreach (var p in d.Playables) p.Destroyed = true;
            foreach (var o in d.Outputs) o.Destroyed = true;
        }

        Data Live() => _data != null && !_data.Destroyed ? _data : throw new InvalidOperationException("The PlayableGraph is invalid. It has either been Disposed or was never created.");
    }

    /// <summary>A handle on a playable: its time and speed.</summary>
    public struct PlayableHandle
    {
        /// <summary>What a playable holds.</summary>
        internal sealed class Data
        {
            public AnimationClip Clip;
            public double Time, Speed = 1.0;
            public bool Destroyed;
        }

        internal readonly Data _data;

        internal PlayableHandle(Data data) { _data = data; }

        /// <summary>Sets how fast its time runs.</summary>
        public void SetSpeed(double value) => Live().Speed = value;

        /// <summary>Sets its local time in seconds.</summary>
        public void SetTime(double value) => Live().Time = value;

        Data Live() => _data != null && !_data.Destroyed ? _data : throw new InvalidOperationException("This PlayableHandle is invalid.");
    }

    /// <summary>Any playable.</summary>
    public struct Playable
    {
        internal readonly PlayableHandle _handle;

        internal Playable(PlayableHandle handle) { _handle = handle; }
    }

    /// <summary>Any playable output.</summary>
    public struct PlayableOutput
    {
        /// <summary>What an output holds: its target, source and weight.</summary>
        internal sealed class Data
        {
            public string Name;
            public Animator Target;
            public PlayableHandle Source;
            public int SourcePort;
            public float Weight = 1f;
            public bool Destroyed;
        }

        internal readonly Data _data;

        internal PlayableOutput(Data data) { _data = data; }

        /// <summary>Feeds the output from a playable's port.</summary>
        public void SetSourcePlayable(Playable value, int port)
        {
            Data d = Live();
            d.Source = value._handle;
            d.SourcePort = port;
        }

        /// <summary>Sets how much the output weighs over the target's own animation.</summary>
        public void SetWeight(float value) => Live().Weight = value;

        Data Live() => _data != null && !_data.Destroyed ? _data : throw new InvalidOperationException("This PlayableOutput is invalid.");
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    /// <summary>A playable that plays a clip.</summary>
    public struct AnimationClipPlayable
    {
        readonly PlayableHandle _handle;

        AnimationClipPlayable(PlayableHandle handle) { _handle = handle; }

        /// <summary>A playable of <paramref name="clip"/> in <paramref name="graph"/>, at time 0 and speed 1.</summary>
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var data = new PlayableHandle.Data { Clip = clip };
            graph._data.Playables.Add(data);
            return new AnimationClipPlayable(new PlayableHandle(data));
        }

        /// <summary>Its handle.</summary>
        public PlayableHandle GetHandle() => _handle;

        /// <summary>As a plain playable.</summary>
        public static implicit operator Playable(AnimationClipPlayable playable) => new Playable(playable._handle);
    }

    /// <summary>An output that animates an Animator.</summary>
    public struct AnimationPlayableOutput
    {
        readonly PlayableOutput.Data _data;

        AnimationPlayableOutput(PlayableOutput.Data data) { _data = data; }

        /// <summary>An output named <paramref name="name"/> of <paramref name="graph"/> onto <paramref name="target"/>.</summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var data = new PlayableOutput.Data { Name = name, Target = target };
            graph._data.Outputs.Add(data);
            return new AnimationPlayableOutput(data);
        }

        /// <summary>As a plain output.</summary>
        public static implicit operator PlayableOutput(AnimationPlayableOutput output) => new PlayableOutput(output._data);
    }
}
