// Stand-in for the Unity engine, written for this project: Animator with its controller parameters (values stored, no animation is played).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    // Unity builds controllers in the editor; here AddParameter (the editor controller's call) defines them.
    public class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimatorControllerParameter> parameterList = new List<AnimatorControllerParameter>();
        public void AddParameter(string name, AnimatorControllerParameterType type)
            => parameterList.Add(new AnimatorControllerParameter { name = name, type = type });
    }

    public sealed class Animator : Behaviour
    {
        static readonly uint[] CrcTable = BuildTable();
        RuntimeAnimatorController controller;
        readonly Dictionary<int, double> values = new Dictionary<int, double>();

        /// <summary>
        /// isInitialized is true here as soon as a controller is assigned, even on an inactive
        /// object; Unity's Animator reports true only once it has actually been initialised on an
        /// active, enabled object.
        /// </summary>
        public bool isInitialized => controller != null;
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                controller = value; values.Clear();
                if (value == null) return;
                foreach (var p in value.parameterList)
                    values[p.nameHash] = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat : p.type == AnimatorControllerParameterType.Int ? (double)p.defaultInt : p.defaultBool ? 1 : 0;
            }
        }

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                if (controller == null) return new AnimatorControllerParameter[0];
                var result = new AnimatorControllerParameter[controller.parameterList.Count];
                for (int i = 0; i < result.Length; i++)
                {
                    var p = controller.parameterList[i];
                    result[i] = new AnimatorControllerParameter { name = p.name, type = p.type, defaultFloat = p.defaultFloat, defaultInt = p.defaultInt, defaultBool = p.defaultBool };
                }
                return result;
            }
        }

        // Unity's parameter hash is the CRC-32 of the name.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? "")) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return unchecked((int)(crc ^ 0xFFFFFFFFu));
        }
        static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++) { uint c = i; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; table[i] = c; }
            return table;
        }

        double Get(int id)
        {
            if (values.TryGetValue(id, out double value)) return value;
            Debug.LogWarning("Animator.GetValue: parameter hash " + id + " does not exist.");
            return 0;
        }
        void Set(int id, double value)
        {
            if (values.ContainsKey(id)) values[id] = value;
            else Debug.LogWarning("Animator.SetValue: parameter hash " + id + " does not exist.");
        }

        public float GetFloat(int id) => (float)Get(id);
        public void SetFloat(string name, float value) => Set(StringToHash(name), value);
        public int GetInteger(int id) => (int)Get(id);
        public void SetInteger(string name, int value) => Set(StringToHash(name), value);
        public bool GetBool(int id) => Get(id) != 0;
        public void SetBool(string name, bool value) => Set(StringToHash(name), value ? 1f : 0f);
    }
}
