/*
 * Declares an event step run as a coroutine, with its controller and parallel flag.
 */
using Godot;
using System.Collections;

namespace EventParts{
    public interface EventPart
    {
        EventController parent{get;set;}
        bool parallel{get;set;}
        Coroutine routine{get;set;}
        IEnumerator Routine();
    }
}
