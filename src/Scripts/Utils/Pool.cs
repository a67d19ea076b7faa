/*
 * Reuses GameObjects by name. Release parents an object under poolRoot and pushes it onto that
 * name's stack, which is created on first use. Acquire pops the most recently released object.
 * Awake sets the single static instance.
 */
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
	public class Pool : MonoBehaviour
	{
		public	static	Pool		instance { get; private set; }
		
		public	Transform			poolRoot;
		
		private	Dictionary< string, Stack< GameObject > >	_gameObjects	= new Dictionary< string, Stack< GameObject > >();
		
		public void Awake()
		{
			Debug.Assert( instance == null, "only one instance of class Pool is allowed" );
			instance	= this;
		}
		
		public void Start()
		{
			gameObject.SetActive( false );
		}
		
		public GameObject Acquire( string name )
		{
			Stack< GameObject >	stack	= null;
			
			GameObject	go	= null;
			
			if ( _gameObjects.TryGetValue( name, out stack ) && stack.Count != 0 )
			{
				go	= stack.Pop();
			}
			
			// Acquire returns null when nothing is waiting under this name. The popped object
			// keeps its parent and active state.
			return go;
		}
		
		public void Release( string name, GameObject gameObject )
		{
			Stack< GameObject >	stack	= null;
			
			if ( !_gameObjects.TryGetValue( name, out stack ) )
			{
				stack	= new Stack< GameObject >();
				_gameObjects.Add( name, stack );
			}
			
			gameObject.transform.SetParent( poolRoot, false );
			stack.Push( gameObject );
		}
	}
}
