// A stand-in for the Unity engine, not the engine: camera projection, rendering as data, animator
// flags and audio as state (nothing is drawn or heard), with only the members the game's scripts
// and the start call.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    /// <summary>Looks along +z, unrotated.</summary>
    public class Camera : Component
    {
        public bool orthographic;
        public float orthographicSize = 5f;
        public float fieldOfView = 60f;

        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault();

        public float aspect => (float)Screen.width / Screen.height;

        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float halfHeight = orthographic ? orthographicSize : v.z * MathF.Tan(fieldOfView * MathF.PI / 360f);
            return transform.position + new Vector3((v.x - 0.5f) * 2f * halfHeight * aspect, (v.y - 0.5f) * 2f * halfHeight, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            return ViewportToWorldPoint(new Vector3(p.x / Screen.width, p.y / Screen.height, p.z));
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
    }

    public class Sprite
    {
        public Bounds bounds { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { bounds = new Bounds { size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f) } };
        }
    }

    public class Texture2D
    {
        public int width { get; internal set; }
        public int height { get; internal set; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes the image and takes its size; false on data it can't decode.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data);
                tex.width = image.Width;
                tex.height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>Holds the float properties it was given.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material()
        {
        }

        public Material(Material source)
        {
            name = source.name;
            floats = new Dictionary<string, float>(source.floats);
        }

        public bool HasProperty(string property) => floats.ContainsKey(property);
        public void SetFloat(string property, float value) => floats[property] = value;
        public float GetFloat(string property) => floats[property];
    }

    public class Animator : Component
    {
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();

        public static int StringToHash(string name) => name.GetHashCode();
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(int id) => bools.TryGetValue(id, out bool value) && value;
    }

    public class AudioClip
    {
        public string name;
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }

    /// <summary>Playing until Stop, or until a clip that does not loop has run its length.</summary>
    public class AudioSource : Component
    {
        public AudioClip clip;
        public bool loop;
        bool playing;
        float startedAt;

        public bool isPlaying => playing && clip != null && (loop || Time.time < startedAt + clip.length);

        public void Play()
        {
            playing = true;
            startedAt = Time.time;
        }

        public void Stop()
        {
            playing = false;
        }

        /// <summary>Plays beside the clip and leaves the source's state as it is.</summary>
        public void PlayOneShot(AudioClip oneShot)
        {
        }
    }
}
