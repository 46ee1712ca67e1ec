using System;
using System.Collections.Generic;
using System.Linq;

using System.Data.SQLite;

using CyreTro.MediaServer.Database.SQLite;

namespace CyreTro.MediaServer.Database.SQLite
{
    //Combines a number of migrations into one migration with limited error checking
    public class CompoundMigration : IDatabaseMigration
    {
        /// <summary>
        /// Holds the list copied in the constructor, so later changes to the caller's sequence do
        /// not change what Apply runs.
        /// </summary>
        private readonly IEnumerable<IDatabaseMigration> iMigrations;

        public CompoundMigration(IEnumerable<IDatabaseMigration> aMigrations)
        {
            // Materialised once so the sequence is enumerated a single time and can be indexed for
            // the order check.
            var migrations = aMigrations.ToList();

            //Check that we have one or more migrations
            if (migrations.Count == 0)
                throw new ArgumentException("Must have one or more component migrations.");

            //Check that the migrations are in the proper order by verfiying that the input
            //version of one migration matches the output of the prevoius migration.
            for (var i = 0; i < migrations.Count - 1; i++)
                if (migrations[i].OutputVersion != migrations[i + 1].InputVersion)
                    throw new ArgumentException("Migrations must be in order.");

            // Set only after both checks pass, so a rejected list never leaves a partly built
            // migration.
            iMigrations = migrations;

            //The input and output versions of the compound migration are
            //the input version of the first migration and the output version
            //of the last migration
            InputVersion = migrations[0].InputVersion;
            OutputVersion = migrations[migrations.Count - 1].OutputVersion;
        }

        public int InputVersion { get; private set; }
        public int OutputVersion { get; private set; }

        /// <summary>
        /// Stops at the first component that throws; later components are not applied.
        /// </summary>
        public void Apply(SQLiteConnection aConnection)
        {
            //Apply the migrations in order
            foreach (var migration in iMigrations)
                migration.Apply(aConnection);
        }
    }
}
