// Stand-in for Unity's engine assembly UnityEngine.dll (part of the Unity engine, which is not rebuilt here):
// the attributes and the runtime helper that the updater uses, a few components, and a handful of API
// changes marked the way Unity marks them, for the updater to read as its configuration.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Scripting.APIUpdating;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Assembly)]
	public class UnityAPICompatibilityVersionAttribute : Attribute
	{
		public UnityAPICompatibilityVersionAttribute(string version)
		{
			Version = version;
		}

		public string Version { get; private set; }
	}

	public class Object
	{
		public string name { get; set; }
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public T GetComponent<T>() where T : Component
		{
			return gameObject.GetComponent<T>();
		}

		public Component GetComponent(string type)
		{
			return gameObject.GetComponent(type);
		}

		[Obsolete("Property rigidbody has been deprecated. Use GetComponent<Rigidbody>() instead.")]
		public Rigidbody rigidbody
		{
			get { throw new NotSupportedException("rigidbody property has been deprecated"); }
		}
	}

	public sealed class GameObject : Object
	{
		/// <summary>
		/// The list starts empty and no component exists until AddComponent, unlike Unity, where
		/// every GameObject has a Transform component from creation.
		/// </summary>
		readonly List<Component> components = new List<Component>();

		public GameObject(string name)
		{
			this.name = name;
		}

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		[Obsolete("GameObject.AddComponent with string argument has been deprecated. Use GameObject.AddComponent<T>() instead. (UnityUpgradable)")]
		public Component AddComponent(string className)
		{
			var type = AppDomain.CurrentDomain.GetAssemblies()
				.SelectMany(assembly => new[] { assembly.GetType(className), assembly.GetType("UnityEngine." + className) })
				.FirstOrDefault(candidate => candidate != null && typeof(Component).IsAssignableFrom(candidate));
			return type == null ? null : AddComponent(type);
		}

		Component AddComponent(Type type)
		{
			var component = (Component)Activator.CreateInstance(type);
			component.gameObject = this;
			components.Add(component);
			return component;
		}

		public T GetComponent<T>() where T : Component
		{
			return components.OfType<T>().FirstOrDefault();
		}

		public Component GetComponent(string type)
		{
			return components.FirstOrDefault(component => component.GetType().Name == type);
		}
	}

	public class Rigidbody : Component
	{
		public float mass { get; set; } = 1;
		/// <summary>
		/// velocity is a float field here, whereas Unity's Rigidbody.velocity is a Vector3
		/// property.
		/// </summary>
		public float velocity;
		public float linearDamping;

		[Obsolete("Rigidbody.drag has been renamed. (UnityUpgradable) -> linearDamping")]
		public float drag;

		/// <summary>
		/// This AddForce takes a float and changes velocity at once by force / mass, whereas
		/// Unity's AddForce takes a Vector3 and applies it during the physics step.
		/// </summary>
		public void AddForce(float force)
		{
			velocity += force / mass;
		}

		[Obsolete("Use AddForce (UnityUpgradable) -> AddForce")]
		public void ApplyForce(float force)
		{
			throw new NotSupportedException("ApplyForce has been renamed AddForce");
		}

		[Obsolete("Use mass (UnityUpgradable) -> mass")]
		public float weight
		{
			get { throw new NotSupportedException("weight has been renamed"); }
			set { throw new NotSupportedException("weight has been renamed"); }
		}
	}

	[Obsolete("GUIText has been removed. Use UI.Text instead (UnityUpgradable) -> [UnityEngine] UnityEngine.UI.Text")]
	public class GUIText : Component
	{
		public string text { get; set; }
	}

	[MovedFrom("UnityEngine.Experimental")]
	public class Tilemap : Component
	{
		public int size = 16;
	}
}

namespace UnityEngine.UI
{
	public class Text : Component
	{
		public string text { get; set; }
	}
}

namespace UnityEngine.Scripting.APIUpdating
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface | AttributeTargets.Enum)]
	public class MovedFromAttribute : Attribute
	{
		public MovedFromAttribute(string sourceNamespace)
		{
			SourceNamespace = sourceNamespace;
		}

		public string SourceNamespace { get; private set; }
	}
}

namespace UnityEngineInternal
{
	// Called by assemblies whose AddComponent("name") call could not be bound to a type when they were updated.
	public static class APIUpdaterRuntimeServices
	{
		public static UnityEngine.Component AddComponent(UnityEngine.GameObject go, string sourceInfo, string name)
		{
			var component = go.AddComponent(name);
			if (component == null)
				Console.Error.WriteLine("AddComponent(\"{0}\") found no component type. {1}", name, sourceInfo);
			return component;
		}
	}
}
