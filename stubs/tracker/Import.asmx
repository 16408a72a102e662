Stand-in for the Minotor Tracker service's Import web service: served as a plain file so that GET /tracker/Import.asmx answers 200.
