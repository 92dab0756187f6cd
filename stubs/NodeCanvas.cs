// Stand-in for NodeCanvas, the behaviour graph library of the game: a graph owner and its graph,
// plain holders of their serialized json.
using UnityEngine;

namespace NodeCanvas.Framework
{
    public class Graph : Object
    {
        [SerializeField] internal string _serializedGraph;
    }

    public class GraphOwner : MonoBehaviour
    {
        public Graph graph;
        [SerializeField] internal string boundGraphSerialization;
    }
}
