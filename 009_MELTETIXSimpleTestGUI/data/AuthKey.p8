Placeholder key made for the sign-in stand-in (stubs/TestGuiService) alone, not the developer's Apple key.
-----BEGIN PRIVATE KEY-----
MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQg5QA/Bjv+k/k7rmz6
kSFYCfEVz8bLCX//VpDbeljN0auhRANCAASrtwSpAeIQJlbvAwYe+qE/iEiVWorB
cbvTbkeWpPyB11FhayYW4VoGXqwS5b63C38B4HsUCTbq5t1PMEZakfTH
-----END PRIVATE KEY-----
