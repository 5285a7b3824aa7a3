-- The interface tables that RennoLio reads. The master database (DNM of wins.xml) holds
-- YYINTM0100, one row a property naming the property's own database; each property database
-- holds YYINTM0105 (logins), YYINTM0102 (channel-manager URLs) and YYINTT0100 (reservations
-- received).
CREATE TABLE YYINTM0100 (
    COMPANY_ID VARCHAR(20),
    CM_ID VARCHAR(10),
    INT_HOTEL_ID VARCHAR(50),
    WIN_PROP_ID VARCHAR(20),
    SR_N VARCHAR(100),
    DB_N VARCHAR(100),
    US_ID VARCHAR(100),
    US_PS VARCHAR(100),
    A_IND INT,
    PUSH_METHOD_IND INT
);

CREATE TABLE YYINTM0105 (
    COMPANY_ID VARCHAR(20),
    INT_HOTEL_ID VARCHAR(50),
    CM_ID VARCHAR(10),
    G_USR VARCHAR(100),
    G_PWD VARCHAR(100),
    A_ID VARCHAR(50),
    OFF_STATUS INT,
    RES_IND INT
);

CREATE TABLE YYINTM0102 (
    COMPANY_ID VARCHAR(20),
    INT_HOTEL_ID VARCHAR(50),
    CM_ID VARCHAR(10),
    I_METH VARCHAR(10),
    I_URL VARCHAR(500),
    A_IND INT
);

CREATE TABLE YYINTT0100 (
    COMPANY_ID VARCHAR(20),
    INT_HOTEL_ID VARCHAR(50),
    CM_ID VARCHAR(10),
    WEBREF_1 VARCHAR(100),
    C_DT DATETIME
);
