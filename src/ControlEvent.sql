-- The table that Program.cs empties and fills; run it against database ep5BAStest.
CREATE TABLE dbo.ControlEvent
(
    recipeID     int,
    channelNmbr  int,
    doDayOfWeek  tinyint,
    earlyBound   time,
    laterBound   time,
    whenEntered  datetime,
    whenEdited   datetime,
    enteredBy    int,
    editedBy     int,
    digitalValue tinyint,
    notes        nvarchar(50),
    status       tinyint
);
