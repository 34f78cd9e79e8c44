// Stand-in for the NodeCanvas dialogue classes the game ships in Assembly-CSharp: graphs of nodes and
// connections, dialogue trees with their actors, statements, choices and the trainer's action.
using System.Collections.Generic;
using UnityEngine;

namespace NodeCanvas.Framework
{
    public class BBParameter<T>
    {
        /// <summary>
        /// In this stub, value is a plain field with no blackboard behind it. In NodeCanvas, value
        /// is a property that reads and writes a linked blackboard variable when one is set.
        /// </summary>
        public T value;

        public BBParameter() { }

        public BBParameter(T value)
        {
            this.value = value;
        }
    }

    public class Task { }

    public class ActionTask : Task { }

    public class Connection
    {
        public Node sourceNode;
        public Node targetNode;
    }

    public abstract class Node
    {
        public Graph graph;
        public readonly List<Connection> outConnections = new List<Connection>();
    }

    public class Graph
    {
        public List<Node> allNodes = new List<Node>();
        public Node primeNode;

        public T AddNode<T>() where T : Node, new()
        {
            var node = new T { graph = this };
            allNodes.Add(node);
            return node;
        }

        /// <summary>
        /// Connects two nodes; the index places the connection among the source's outputs, as a
        /// choice's index does.
        /// </summary>
        public Connection ConnectNodes(Node sourceNode, Node targetNode, int indexToInsert = -1)
        {
            var connection = new Connection { sourceNode = sourceNode, targetNode = targetNode };
            if (indexToInsert >= 0 && indexToInsert <= sourceNode.outConnections.Count)
            {
                sourceNode.outConnections.Insert(indexToInsert, connection);
            }
            else
            {
                sourceNode.outConnections.Add(connection);
            }
            return connection;
        }
    }
}

namespace NodeCanvas.DialogueTrees
{
    using NodeCanvas.Framework;

    public class DialogueActor : MonoBehaviour
    {
        private string _name = "";

        public new string name { get { return _name; } }

        public void SetName(string name)
        {
            _name = name;
        }
    }

    public class DialogueTree : Graph
    {
        public class ActorParameter
        {
            public string name;
            public DialogueActor actor;
        }

        public List<ActorParameter> _actorParameters = new List<ActorParameter>();
    }

    public class DialogueTreeController : MonoBehaviour
    {
        public Graph graph;
    }

    public class Statement
    {
        public string text;

        public Statement() { }

        public Statement(string text)
        {
            this.text = text;
        }
    }

    public abstract class DTNode : Node
    {
        public string _actorName;

        public void SetActorName(string actorName)
        {
            _actorName = actorName;
        }
    }

    public class StatementNodeExt : DTNode
    {
        public Statement statement;
    }

    public class MultipleChoiceNodeExt : DTNode
    {
        public class Choice
        {
            public Statement statement;
        }

        public List<Choice> availableChoices = new List<Choice>();
    }

    public class ActionNode : DTNode
    {
        public ActionTask action;
    }
}

namespace NodeCanvas.Tasks.Actions
{
    using NodeCanvas.Framework;

    /// <summary>
    /// Opens the trainer's skill tree.
    /// </summary>
    public class TrainDialogueAction : ActionTask
    {
        public BBParameter<Trainer> Trainer;
    }
}
