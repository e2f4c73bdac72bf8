namespace SqlServerStandIn { }
