using System;
using System.Collections.Generic;
using System.IO;
using BelneTro.SotfCommon;
using BepInEx;
using Sons.Ai.Vail;
using UnityEngine;

namespace KelvinFights
{
    // A recording of the fight as it is on screen, with FullLogging only: KelvinFights-poses.bin
    // in BepInEx's root, which tools/fight_preview.py replays. Each frame of an engaged Kelvin is
    // recorded after the smoother has finished his body: the game's clock, his position and
    // facing, his enemy's position and every bone's world position. A failed write stops the
    // recording for the session.
    internal static class PoseRecorder
    {
        private const string FileName = "KelvinFights-poses.bin";

        // The file's format version, written after its magic.
        private const int Version = 1;

        private const byte BonesRecord = 0;
        private const byte FrameRecord = 1;

        private static BinaryWriter _out;
        private static bool _failed;
        private static readonly HashSet<int> Described = new HashSet<int>();
        private static float _flushAt;

        internal static void Frame(VailActor kelvin, Transform[] bones)
        {
            // After a failed write _failed stays set, so nothing more is written this session,
            // even with FullLogging still on.
            if (!ModLog.Full || _failed || kelvin == null || bones == null || bones.Length == 0
                || !FightDriver.Engaged(kelvin))
            {
                // His first frame out of the fight puts its last second on disk, which the
                // flush below would leave in the buffer until the next fight.
                if (_out != null && !_failed && kelvin != null && !FightDriver.Engaged(kelvin))
                {
                    try { _out.Flush(); }
                    catch (Exception e) { Failed(e); }
                }

                return;
            }

            try
            {
                // The file opens on the first engaged frame, not at load. FileMode.Create
                // truncates an earlier session's recording.
                if (_out == null)
                {
                    Open();
                }

                int kelvinId = kelvin.GetInstanceID();
                // HashSet.Add is true only the first time, so a Kelvin's bones record always comes
                // before his first frame record.
                if (Described.Add(kelvinId))
                {
                    Describe(kelvinId, kelvin, bones);
                }

                Transform tf = kelvin.transform;
                VailActor enemy = FightDriver.EnemyOf(kelvin);

                // A frame record: the game's clock, his id, his position and facing, the enemy's
                // position (his own when there is none) and whether there is one, then each
                // bone's world position (his own for a missing bone).
                _out.Write(FrameRecord);
                // With n bones a frame record is 1 + 4 + 4 + 3·12 + 1 + 12n bytes: 286 bytes for
                // 20 bones.
                _out.Write(Time.time);
                _out.Write(kelvinId);
                WriteVector(tf.position);
                WriteVector(tf.forward);
                WriteVector(enemy != null ? enemy.transform.position : tf.position);
                _out.Write(enemy != null);
                for (int i = 0; i < bones.Length; i++)
                {
                    WriteVector(bones[i] != null ? bones[i].position : tf.position);
                }

                // The 64 KiB buffer is flushed at most once per second of game time, so a crash
                // loses up to about a second of frames.
                if (Time.time >= _flushAt)
                {
                    _out.Flush();
                    _flushAt = Time.time + 1f;
                }
            }
            catch (Exception e)
            {
                Failed(e);
            }
        }

        /// <summary>A failed write: the recording stops for the session, logged once.</summary>
        private static void Failed(Exception e)
        {
            _failed = true;
            ModLog.Once("pose recorder",
                $"the pose record ({FileName}) could not be written ({e.Message}): " +
                "no fight preview for this session (logged once)", BepInEx.Logging.LogLevel.Warning);
        }

        private static void Open()
        {
            string path = Path.Combine(BepInEx.Paths.BepInExRootPath, FileName);
            // FileShare.Read lets the preview open the file while it is still being written.
            _out = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write,
                FileShare.Read, 1 << 16));
            // BinaryWriter writes the int Version little-endian, straight after these four bytes.
            _out.Write((byte)'K'); _out.Write((byte)'F'); _out.Write((byte)'P'); _out.Write((byte)'R');
            _out.Write(Version);
            Plugin.Logger.LogInfo($"Fight poses recorded to {FileName} (FullLogging): " +
                "tools/fight_preview.py replays them");
        }

        // A record per Kelvin the first time he is in a recording: his name, then each bone's
        // name and its parent among the rest (-1 for none), so the preview's rig is what Unity's was.
        private static void Describe(int id, VailActor kelvin, Transform[] bones)
        {
            _out.Write(BonesRecord);
            _out.Write(id);
            // BinaryWriter writes strings length-prefixed, so the preview reads them without a
            // terminator.
            _out.Write(ActionLog.Who(kelvin));
            _out.Write(bones.Length);
            for (int i = 0; i < bones.Length; i++)
            {
                // A missing bone keeps its slot with an empty name, so frame indices still line up
                // with this list.
                _out.Write(bones[i] != null ? bones[i].name : "");
                int parent = -1;
                Transform p = bones[i] != null ? bones[i].parent : null;
                // A parent outside the given bones counts as none (-1), even when the bone has a
                // Unity parent.
                for (int j = 0; p != null && j < bones.Length; j++)
                {
                    if (bones[j] == p)
                    {
                        parent = j;
                        break;
                    }
                }

                _out.Write(parent);
            }
        }

        /// <summary>
        /// Twelve bytes: x, y, z as 4-byte floats.
        /// </summary>
        private static void WriteVector(Vector3 v)
        {
            _out.Write(v.x);
            _out.Write(v.y);
            _out.Write(v.z);
        }
    }
}
