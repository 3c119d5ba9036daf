-- Portal database: the hotels that the portal serves and where their PMS databases are.
CREATE TABLE YYINTM0100 (
    COMPANY_ID   NVARCHAR(10)  NOT NULL,
    COMPANY_NM   NVARCHAR(100) NOT NULL,
    WIN_PROP_ID  NVARCHAR(10)  NOT NULL,
    CM_HOTEL_ID  NVARCHAR(30)  NOT NULL,
    CM_ID        NVARCHAR(10)  NOT NULL,
    SR_N         NVARCHAR(100) NOT NULL,
    DB_N         NVARCHAR(100) NOT NULL,
    US_ID        NVARCHAR(50)  NOT NULL,
    US_PS        NVARCHAR(50)  NOT NULL,
    A_IND        INT NOT NULL DEFAULT 1,
    PRIMARY KEY (COMPANY_ID, CM_HOTEL_ID)
);
