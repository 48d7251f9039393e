/*
 * Models geofences: a fence with a path, radius and entry/exit alert options, a settings form of
 * the same data, and a request wrapper that pairs fence settings with an account id and session
 * id. A static copy method builds a new fence from an existing one.
 */
using System;
using System.Collections.Generic;

namespace TeltaBex
{
    public class Fence
    {
        public int? DBID { get; set; }
        public string Name { get; set; }
        public bool Delete { get; set; }
        public List<String> AlertContacts { get; set; }
        public bool AlertOnEntry { get; set; }
        public bool AlertOnExit { get; set; }
        public bool PublicFence { get; set; }
        public List<Location> Path { get; set; }
        public double Radius { get; set; }
        /// <summary>
        /// Radius is held in thousands of metres, so setting RadiusMetres to 250 stores Radius 0.25
        /// and reading it back gives 250.
        /// </summary>
        public double RadiusMetres { get { return Radius * 1000; } set { Radius = value / 1000; } }


        /// <summary>
        /// Shallow copy: the new fence shares the same AlertContacts and Path list objects, so
        /// editing one list changes both. Delete and PublicFence are not copied and come back
        /// false. A null argument throws NullReferenceException.
        /// </summary>
        public static Fence Copy(Fence FromFence)
        {
            return new Fence()
            {
                DBID = FromFence.DBID,
                AlertOnEntry = FromFence.AlertOnEntry,
                AlertOnExit = FromFence.AlertOnExit,
                AlertContacts = FromFence.AlertContacts,
                Name = FromFence.Name,
                Path = FromFence.Path,
                Radius = FromFence.Radius
            };
        }
    }

    /// <summary>
    /// A settings form of a fence, with a radius field, integer zone, alert window, layer and
    /// colour values.
    /// </summary>
    public class Fencesettings
    {
        public int? ID { get; set; }
        public string Name { get; set; }
        public List<Location> CoOrdinates { get; set; }
        public List<String> AlertContacts { get; set; }
        public double Radiusmi { get; set; }
        public int ZoneSettings { get; set; }
        public int AlertStart { get; set; }
        public int AlertEnd { get; set; }
        public int Layer { get; set; }

        public int Color { get; set; }
        /// <summary>
        /// The only explicitly nullable list here; it may be left null.
        /// </summary>
        public List<Location>? CoordsToGTRAK { get; set; }



    }

    /// <summary>
    /// Pairs one fence settings object with the account id and session id.
    /// </summary>
    public class PutFencesRequest
    {
        public int AccountID { get; set; }
        public string SessionID { get; set; }
        public Fencesettings fencesettings { get; set; }
    }
   
}
